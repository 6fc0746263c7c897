/*
 * Declares the exam contract that the program's parts share: state flags for preparing, running,
 * pausing and stopping, lock and printer settings, and the exam's rooms, clients, participants,
 * files, software and periodic jobs. Besides the settable collection properties, it offers methods
 * that find, copy, add and remove entries by MAC address, user name, full name, or file name and
 * size. PropertyChanged and OnPropertyChanged let implementations notify bound views, and ToJson
 * and SnapshotForWire give serialized and wire forms.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using DataTransferLibrary;

namespace SharedLibrary
{
    public interface IExam
    {
        public ObservableCollection<SoftwareInfo> AllowedOutboundSoftware { get; set; }
        string PrinterQueueId { get; set; }
        string PrinterDisplayName { get; set; }
        /// <summary>
        /// Derived display text, so JsonIgnore keeps it out of serialized output.
        /// </summary>
        [JsonIgnore]
        string PrinterLabel { get; }
        bool Blocked { get; set; }
        bool GuestLoginOnly { get; set; }
        bool BlockInternetAccess { get; set; }
        bool BlockSoftware { get; set; }
        ObservableCollection<ClientInfo> Clients { get; set; }
        bool CopyToAbgabe { get; set; }
        DateTime EndDate { get; set; }
        ObservableCollection<DataInfo> Files { get; set; }
        bool HideUnterlagen { get; set; }
        bool IsDeletable { get; set; }
        bool IsEditing { get; set; }
        bool IsExamPaused { get; set; }
        bool IsExamPreparing { get; set; }
        bool IsExamStarted { get; set; }
        bool IsExamStopped { get; set; }
        List<string> LicenseServer { get; set; }
        string Name { get; set; }
        string Owner { get; set; }
        string OwnerMac { get; set; }
        string OwnerUserName { get; set; }
        /// <summary>
        /// Pins the JSON key to TelemetryRef regardless of any naming policy.
        /// </summary>
        [JsonPropertyName("TelemetryRef")]
        string TelemetryRef { get; set; }
        ObservableCollection<ExamParticipant> Participants { get; set; }
        /// <summary>
        /// Getter-only, so callers can read it but cannot assign it.
        /// </summary>
        int ParticipantsCount { get; }
        List<PeriodicJob> PeriodicJobs { get; set; }
        string RoomNames { get; }
        List<string> Rooms { get; set; }
        ObservableCollection<SoftwareInfo> Software { get; set; }
        string Status { get; set; }
        long TotalSize { get; }
        event PropertyChangedEventHandler PropertyChanged;
        void AddParticipant(ExamParticipant participant);
        ExamParticipant FindParticipant(Func<ExamParticipant, bool> predicate);
        ExamParticipant FindParticipantByFullName(string fullName);
        ExamParticipant FindParticipantByMac(string macAddress);
        ExamParticipant FindParticipantByUserName(string userName);
        void UpdateNameAmbiguity();
        List<ExamParticipant> GetParticipantsCopy();
        void OnPropertyChanged(string propertyName);
        bool RemoveParticipant(ExamParticipant participant);
        string ToJson();
        IExam SnapshotForWire();
        void ReplaceParticipantFiles(ExamParticipant participant, IEnumerable<DataInfo> files);
        /// <summary>
        /// Files are matched by name and size string together, while RemoveFilesByName matches on
        /// the name alone and returns an int.
        /// </summary>
        bool HasFile(string name, string sizeString);
        void AddFiles(IEnumerable<DataInfo> files);
        bool RemoveFile(string name, string sizeString);
        int RemoveFilesByName(string name);
        List<ClientInfo> GetClientsCopy();
        /// <summary>
        /// Clients are looked up and removed by MAC address.
        /// </summary>
        bool HasClient(string macAddress);
        bool RemoveClientByMac(string macAddress);
        bool AddClient(ClientInfo client);
        bool AddRoom(string room);

        List<SoftwareInfo> GetSoftwareCopy();
        void ReplaceSoftware(IEnumerable<SoftwareInfo> software);
        bool HasPeriodicJob(string jobName);
        /// <summary>
        /// Periodic jobs are identified by name, and RemovePeriodicJob returns the job object
        /// rather than a bool.
        /// </summary>
        void AddPeriodicJob(PeriodicJob job);
        PeriodicJob RemovePeriodicJob(string jobName);
    }
}
