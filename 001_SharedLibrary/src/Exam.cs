/*
 * Holds the state of one exam and of its participants, and raises change notifications so bound
 * views can follow edits. Exam keeps settings, lifecycle flags and collections of participants,
 * files, clients, rooms, software and periodic jobs. Its helper methods read or change those
 * collections under one shared lock object and raise the matching notification after the lock is
 * released. Setting a lifecycle flag to true also rewrites Status, and for most flags IsDeletable
 * as well. ExamParticipant derives display names, live status and backup status from its latest
 * snapshot and backup time. ToJson and SnapshotForWire produce a serialized copy of the exam and a
 * round-tripped copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel;
using DataTransferLibrary;

namespace SharedLibrary
{
    public class Exam : INotifyPropertyChanged, IExam
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Public, and called with member names through nameof; a derived property such as
        /// PrinterLabel only gets a notification when some setter raises it here explicitly.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gives each collection an empty instance so the helpers below can enumerate a freshly
        /// built exam; PeriodicJobs and LicenseServer are initialized at their declarations
        /// instead.
        /// </summary>
        public Exam()
        {
            Rooms = new List<string>();
            Participants = new ObservableCollection<ExamParticipant>();
            Software = new ObservableCollection<SoftwareInfo>();
            Clients = new ObservableCollection<ClientInfo>();
            Files = new ObservableCollection<DataInfo>();
            AllowedOutboundSoftware = new ObservableCollection<SoftwareInfo>();
        }

        private string _name = "Prüfung";
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Auto-property without a change notification, so bound views are not told when it
        /// changes; the same holds for IsEditing, BlockSoftware and Rooms.
        /// </summary>
        public bool GuestLoginOnly { get; set; }

        private string _owner = string.Empty;
        public string Owner
        {
            get { return _owner; }
            set
            {
                _owner = value;
                OnPropertyChanged(nameof(Owner));
            }
        }

        private string _ownerMac = string.Empty;
        public string OwnerMac
        {
            get { return _ownerMac; }
            set
            {
                _ownerMac = value;
                OnPropertyChanged(nameof(OwnerMac));
            }
        }

        private string _ownerUserName = string.Empty;
        public string OwnerUserName
        {
            get { return _ownerUserName; }
            set
            {
                _ownerUserName = value;
                OnPropertyChanged(nameof(OwnerUserName));
            }
        }

        /// <summary>
        /// Serialized under the fixed JSON name TelemetryRef whatever naming policy the serializer
        /// options use.
        /// </summary>
        [JsonPropertyName("TelemetryRef")]
        public string TelemetryRef { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to true, so a new exam blocks internet access unless this is turned off.
        /// </summary>
        private bool _blockInternetAccess = true;
        public bool BlockInternetAccess
        {
            get { return _blockInternetAccess; }
            set
            {
                _blockInternetAccess = value;
                OnPropertyChanged(nameof(BlockInternetAccess));
            }
        }

        private bool _isExamPreparing;
        public bool IsExamPreparing
        {
            get { return _isExamPreparing; }
            set
            {
                _isExamPreparing = value;
                OnPropertyChanged(nameof(IsExamPreparing));
                // Only the true case writes Status and IsDeletable; setting the flag back to false
                // leaves both as they were, so Status keeps its last text until another flag is
                // set to true.
                if (_isExamPreparing)
                {
                    Status = "in Vorbereitung";
                    IsDeletable = false;
                }
            }
        }

        private bool _isExamStarted;
        public bool IsExamStarted
        {
            get { return _isExamStarted; }
            set
            {
                _isExamStarted = value;
                OnPropertyChanged(nameof(IsExamStarted));
                if (_isExamStarted)
                {
                    Status = "läuft";
                    IsDeletable = false;
                }
            }
        }

        private bool _isExamPaused;
        public bool IsExamPaused
        {
            get { return _isExamPaused; }
            set
            {
                _isExamPaused = value;
                OnPropertyChanged(nameof(IsExamPaused));
                if (_isExamPaused)
                {
                    Status = "pausiert";
                    IsDeletable = false;
                }
            }
        }

        private bool _isExamStopped;
        public bool IsExamStopped
        {
            get { return _isExamStopped; }
            set
            {
                _isExamStopped = value;
                OnPropertyChanged(nameof(IsExamStopped));
                // Unlike the other three lifecycle setters, this one writes only Status;
                // IsDeletable keeps its current value, which is false if preparing, started or
                // paused was set to true earlier.
                if (_isExamStopped)
                {
                    Status = "beendet";
                }
            }
        }

        /// <summary>
        /// Starts as "ausstehend" and is overwritten by whichever lifecycle flag was last set to
        /// true; for example started then paused gives "pausiert", and clearing paused afterwards
        /// still leaves "pausiert".
        /// </summary>
        private string _status = "ausstehend";
        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        /// <summary>
        /// Starts true; within this class it is only ever set to false, by the preparing, started
        /// and paused setters.
        /// </summary>
        private bool _isDeletable = true;
        public bool IsDeletable
        {
            get { return _isDeletable; }
            set
            {
                _isDeletable = value;
                OnPropertyChanged(nameof(IsDeletable));
            }
        }

        public bool IsEditing { get; set; }

        private bool _blocked = false;
        public bool Blocked
        {
            get { return _blocked; }
            set
            {
                _blocked = value;
                OnPropertyChanged(nameof(Blocked));
            }
        }

        public bool BlockSoftware { get; set; }
        public List<string> Rooms { get; set; }
        private bool _copyToAbgabe = false;
        public bool CopyToAbgabe
        {
            get { return _copyToAbgabe; }
            set
            {
                _copyToAbgabe = value;
                OnPropertyChanged(nameof(CopyToAbgabe));
            }
        }

        private bool _hideUnterlagen = false;
        public bool HideUnterlagen
        {
            get { return _hideUnterlagen; }
            set
            {
                _hideUnterlagen = value;
                OnPropertyChanged(nameof(HideUnterlagen));
            }
        }

        /// <summary>
        /// Sums file sizes across Files, descending one level into folders: a folder contributes
        /// the sizes of its FilesInDirectory entries rather than its own TotalSize. A 100-byte file
        /// plus a folder holding 20- and 30-byte files gives 150. Computed on every read, without
        /// the lock.
        /// </summary>
        public long TotalSize => Files.SelectMany(x =>
                                        {
                                            if (!x.IsFolder)
                                            {
                                                return new List<long>() { x.TotalSize };
                                            }
                                            else
                                            {
                                                return x.FilesInDirectory.Select(f => f.TotalSize);
                                            }
                                        })
                              .Sum();

        private DateTime _endDate;
        public DateTime EndDate
        {
            get { return _endDate; }
            set
            {
                _endDate = value;
                OnPropertyChanged(nameof(EndDate));
            }
        }

        /// <summary>
        /// Tolerates a null Rooms list and yields an empty string; AddRoom raises a notification
        /// for Rooms, not for RoomNames.
        /// </summary>
        public string RoomNames { get => string.Join(", ", Rooms ?? new List<string>()); }

        /// <summary>
        /// Besides _participants, the helper methods below also take this same lock around Files,
        /// Clients, Rooms, Software and PeriodicJobs.
        /// </summary>
        private ObservableCollection<ExamParticipant> _participants = new();
        /// <summary>
        /// Alle Zugriffe auf _participants erfolgen über diesen Lock.
        /// </summary>
        [JsonIgnore]
        private readonly object _participantsLock = new object();

        /// <summary>
        /// Replacing the collection raises a Participants notification; the helper methods read the
        /// backing field, so they use the new collection after the swap.
        /// </summary>
        public ObservableCollection<ExamParticipant> Participants
        {
            get { return _participants; }
            set
            {
                _participants = value;
                OnPropertyChanged(nameof(Participants));
            }
        }

        /// <summary>
        /// The predicate runs while the lock is held and never sees null entries; returns the first
        /// match or null.
        /// </summary>
        public ExamParticipant? FindParticipant(Func<ExamParticipant, bool> predicate)
        {
            lock (_participantsLock)
                return _participants.FirstOrDefault(x => x != null && predicate(x));
        }

        public ExamParticipant? FindParticipantByFullName(string fullName)
        {
            // Exact, case-sensitive comparison of FullName, unlike UpdateNameAmbiguity, which
            // trims and ignores case.
            lock (_participantsLock)
                return _participants.FirstOrDefault(x => x != null && x.FullName == fullName);
        }

        /// <summary>
        /// Sucht einen Teilnehmer per MAC-Adresse.
        /// </summary>
        public ExamParticipant? FindParticipantByMac(string macAddress)
        {
            // Ordinal exact comparison, so the same address written in different letter case does
            // not match.
            lock (_participantsLock)
                return _participants.FirstOrDefault(x => x != null && x.MAC == macAddress);
        }

        public ExamParticipant? FindParticipantByUserName(string userName)
        {
            // A null or empty user name returns null without taking the lock; otherwise user names
            // match ignoring case.
            if (string.IsNullOrEmpty(userName)) return null;
            lock (_participantsLock)
                return _participants.FirstOrDefault(x => x != null && string.Equals(x.UserName,userName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Setzt IsNameAmbiguous bei den Teilnehmern (nach FullName, nicht
        /// case-sensitiv): kommt ein Name bei mehreren Teilnehmern vor, erhalten
        /// alle das Flag. Gast-Accounts zählen nicht mit.
        /// </summary>
        public void UpdateNameAmbiguity()
        {
            lock (_participantsLock)
            {
                // Guests are left out of the grouping, so their IsNameAmbiguous flag is neither
                // set nor cleared here.
                var named = _participants.Where(x => x != null && !x.IsGuest);
                // Grouping trims FullName and ignores case, with null treated as empty: "Anna
                // Meier" and "anna meier " fall into one group of two, so both get true, while a
                // name that occurs once gets false.
                foreach (var group in named.GroupBy(x => (x.FullName ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    bool ambiguous = group.Count() > 1;
                    foreach (var p in group)
                        p.IsNameAmbiguous = ambiguous;
                }
            }
        }

        public void AddParticipant(ExamParticipant participant)
        {
            if (participant == null) return;
            // Null is ignored. ObservableCollection raises its own CollectionChanged while the
            // lock is still held; the Participants notification follows after release.
            lock (_participantsLock)
                _participants.Add(participant);
            OnPropertyChanged(nameof(Participants));
        }

        /// <summary>
        /// Returns false for null or when the collection holds no equal item; the notification is
        /// raised only when something was actually removed.
        /// </summary>
        public bool RemoveParticipant(ExamParticipant participant)
        {
            if (participant == null) return false;
            bool removed;
            lock (_participantsLock)
                removed = _participants.Remove(participant);
            if (removed) OnPropertyChanged(nameof(Participants));
            return removed;
        }

        /// <summary>
        /// Thread-sichere Kopie aller Teilnehmer.
        /// </summary>
        public List<ExamParticipant> GetParticipantsCopy()
        {
            // Returns a new list without null entries, so later additions or removals do not
            // affect it, though the participant objects themselves are shared.
            lock (_participantsLock)
                return _participants.Where(x => x != null).ToList();
        }

        [JsonIgnore]
        public int ParticipantsCount
        {
            // Null entries are excluded, so this can be smaller than Participants.Count.
            get { lock (_participantsLock) return _participants.Count(x => x != null); }
        }

        public string ToJson()
        {
            // The generic argument is IExam, so System.Text.Json writes the members visible on
            // that interface type rather than those of Exam. Holding the lock stops the helper
            // methods from changing the guarded collections while the serializer walks them.
            lock (_participantsLock)
                return JsonSerializer.Serialize(this as IExam);
        }

        public IExam SnapshotForWire()
        {
            // Round-trips through JSON to build a detached Exam; members that were not written,
            // such as the JsonIgnore'd PeriodicJobs, keep the defaults of a new Exam. A JSON
            // result of null raises InvalidOperationException with the exam name in the message.
            return JsonSerializer.Deserialize<Exam>(ToJson())
                ?? throw new InvalidOperationException("Leitungs-Snapshot der Prüfung '" + Name + "' ergab null");
        }

        public void ReplaceParticipantFiles(ExamParticipant participant, IEnumerable<DataInfo> files)
        {
            if (participant == null || files == null) return;
            var newFiles = new ObservableCollection<DataInfo>(files);
            lock (_participantsLock)
                participant.SetFilesWithoutNotify(newFiles);
            participant.NotifyFilesChanged();
        }

        public bool HasFile(string name, string sizeString)
        {
            // Both Name and SizeString must match exactly; Files is read under the shared lock.
            lock (_participantsLock)
                return Files.Any(x => x != null && x.Name == name && x.SizeString == sizeString);
        }

        public void AddFiles(IEnumerable<DataInfo> files)
        {
            if (files == null) return;
            // Null entries are skipped, and one Files notification follows the whole batch rather
            // than one per file.
            lock (_participantsLock)
            {
                foreach (var f in files)
                    if (f != null) Files.Add(f);
            }
            OnPropertyChanged(nameof(Files));
        }

        public bool RemoveFile(string name, string sizeString)
        {
            bool removed = false;
            lock (_participantsLock)
            {
                // Only the first entry matching both Name and SizeString is removed.
                var file = Files.FirstOrDefault(x => x != null && x.Name == name && x.SizeString == sizeString);
                if (file != null) removed = Files.Remove(file);
            }
            if (removed) OnPropertyChanged(nameof(Files));
            return removed;
        }

        public int RemoveFilesByName(string name)
        {
            int count = 0;
            lock (_participantsLock)
            {
                // Materialized with ToList before removing, so Files is not modified while it is
                // being enumerated; every entry with that name is removed, and the count of
                // removals is returned.
                var matches = Files.Where(x => x != null && x.Name == name).ToList();
                foreach (var file in matches)
                    if (Files.Remove(file)) count++;
            }
            if (count > 0) OnPropertyChanged(nameof(Files));
            return count;
        }

        public List<ClientInfo> GetClientsCopy()
        {
            lock (_participantsLock)
                return Clients.Where(x => x != null).ToList();
        }

        public bool HasClient(string macAddress)
        {
            // Exact, case-sensitive MAC comparison; null entries are skipped.
            lock (_participantsLock)
                return Clients.Any(x => x != null && x.MacAddress == macAddress);
        }

        public bool RemoveClientByMac(string macAddress)
        {
            bool removed = false;
            lock (_participantsLock)
            {
                var client = Clients.FirstOrDefault(x => x != null && x.MacAddress == macAddress);
                if (client != null) removed = Clients.Remove(client);
            }
            if (removed) OnPropertyChanged(nameof(Clients));
            return removed;
        }

        public bool AddClient(ClientInfo client)
        {
            // Rejects null clients and clients without a MAC address before taking the lock.
            if (client == null || string.IsNullOrEmpty(client.MacAddress)) return false;
            lock (_participantsLock)
            {
                // The duplicate check and the Add happen inside one lock, so two concurrent calls
                // with the same MAC add only one client.
                if (Clients.Any(x => x != null && x.MacAddress == client.MacAddress)) return false;
                Clients.Add(client);
            }
            OnPropertyChanged(nameof(Clients));
            return true;
        }

        public bool AddRoom(string room)
        {
            if (string.IsNullOrEmpty(room)) return false;
            lock (_participantsLock)
            {
                // Copy-on-write: a new list replaces Rooms instead of mutating it, so a list
                // reference obtained earlier never changes underneath its holder. With Rooms
                // ["A101"], AddRoom("B2") assigns a new list ["A101", "B2"]; a second
                // AddRoom("B2") returns false because Contains is case-sensitive and finds the
                // entry.
                var current = Rooms ?? new List<string>();
                if (current.Contains(room)) return false;
                Rooms = new List<string>(current) { room };
            }
            OnPropertyChanged(nameof(Rooms));
            return true;
        }

        /// <summary>
        /// Thread-sichere Kopie der Software-Liste.
        /// </summary>
        public List<SoftwareInfo> GetSoftwareCopy()
        {
            lock (_participantsLock)
                return Software.Where(x => x != null).ToList();
        }

        public void ReplaceSoftware(IEnumerable<SoftwareInfo> software)
        {
            if (software == null) return;
            // Nulls are filtered and the collection is built outside the lock; only the reference
            // swap is done under it.
            var newSoftware = new ObservableCollection<SoftwareInfo>(software.Where(x => x != null));
            lock (_participantsLock)
                Software = newSoftware;
            OnPropertyChanged(nameof(Software));
        }

        public ObservableCollection<SoftwareInfo> Software { get; set; }
        public ObservableCollection<ClientInfo> Clients { get; set; }
        public ObservableCollection<DataInfo> Files { get; set; }
        public ObservableCollection<SoftwareInfo> AllowedOutboundSoftware { get; set; }
        /// <summary>
        /// Not serialized, so copies made by SnapshotForWire start with an empty job list.
        /// </summary>
        [JsonIgnore]
        public List<PeriodicJob> PeriodicJobs { get; set; } = new List<PeriodicJob>();

        public bool HasPeriodicJob(string jobName)
        {
            // Matches on Name exactly and skips null entries.
            lock (_participantsLock)
                return PeriodicJobs.Any(x => x != null && x.Name == jobName);
        }

        public void AddPeriodicJob(PeriodicJob job)
        {
            // Null jobs are ignored; duplicates by name are not checked here, so HasPeriodicJob
            // has to be called first to avoid them.
            if (job == null) return;
            lock (_participantsLock)
                PeriodicJobs.Add(job);
        }

        public PeriodicJob? RemovePeriodicJob(string jobName)
        {
            lock (_participantsLock)
            {
                // Removes only the first job with that name and returns it, or returns null when
                // none matched.
                var job = PeriodicJobs.Find(x => x != null && x.Name == jobName);
                if (job != null) PeriodicJobs.Remove(job);
                return job;
            }
        }

        public List<string> LicenseServer { get; set; } = new List<string>();
        private string _printerQueueId = string.Empty;
        public string PrinterQueueId
        {
            get { return _printerQueueId; }
            set
            {
                _printerQueueId = value;
                OnPropertyChanged(nameof(PrinterQueueId));
                // PrinterLabel is derived from both printer fields, so each of their setters also
                // raises a PrinterLabel notification.
                OnPropertyChanged(nameof(PrinterLabel));
            }
        }

        private string _printerDisplayName = string.Empty;
        public string PrinterDisplayName
        {
            get { return _printerDisplayName; }
            set
            {
                _printerDisplayName = value;
                OnPropertyChanged(nameof(PrinterDisplayName));
                OnPropertyChanged(nameof(PrinterLabel));
            }
        }

        /// <summary>
        /// Anzeige-Label des Druckers: der Anzeigename, sonst die Warteschlangen-ID.
        /// </summary>
        [JsonIgnore]
        public string PrinterLabel
        {
            get
            {
                // A display name that is empty or only whitespace falls back to the queue ID:
                // display "" with queue "Q7" gives "Q7", display "Raum 1" gives "Raum 1".
                if (!string.IsNullOrWhiteSpace(_printerDisplayName))
                    return _printerDisplayName;
                return _printerQueueId;
            }
        }
    }

    public class ExamParticipant: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Defaults to the local time at construction; deserialization overwrites it when the JSON
        /// supplies a value.
        /// </summary>
        public DateTime LoginTime { get; set; } = DateTime.Now;

        /// <summary>
        /// Defaults to NichtAngemeldet, which AbgabeHerunterladbar compares against to detect a
        /// participant who has not logged in.
        /// </summary>
        public string FullName { get; set; } = NichtAngemeldet;

        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// Compared exactly by Exam.FindParticipantByMac.
        /// </summary>
        public string MAC { get; set; } = string.Empty;

        public string PCName { get; set; } = string.Empty;

        /// <summary>
        /// Changes DisplayName and ResultFolderName and excludes the participant from
        /// UpdateNameAmbiguity.
        /// </summary>
        public bool IsGuest { get; set; }

        /// <summary>
        /// Wahr, sobald der FullName bei mehreren Teilnehmern der Prüfung vorkommt.
        /// </summary>
        public bool IsNameAmbiguous { get; set; }

        /// <summary>
        /// True only when the name is shared and a user name exists to tell the participants apart.
        /// </summary>
        [JsonIgnore]
        private bool NeedsLoginDisambiguation => IsNameAmbiguous
            && !string.IsNullOrEmpty(UserName);

        public string DisplayName
        {
            get
            {
                // Guests are prefixed and never get the user name suffix. For a non-guest "Anna
                // Meier" with user name "ameier", an ambiguous name yields "Anna Meier (ameier)"
                // and an unambiguous one yields "Anna Meier".
                if (IsGuest)
                    return "(Gast) " + FullName;

                return NeedsLoginDisambiguation
                    ? FullName + " (" + UserName + ")"
                    : FullName;
            }
        }

        public string ResultFolderName
        {
            get
            {
                // Guests also get the PC name in brackets, for example "(Gast) Anna Meier
                // [PC-07]"; non-guests get the same text as DisplayName.
                if (IsGuest)
                    return $"(Gast) {FullName} [{PCName}]";

                return NeedsLoginDisambiguation
                    ? FullName + " (" + UserName + ")"
                    : FullName;
            }
        }

        private AbgabeSnapshot? _liveSnapshot;
        [JsonIgnore]
        public AbgabeSnapshot? LiveSnapshot
        {
            get { return _liveSnapshot; }
            set
            {
                _liveSnapshot = value;
                // Each derived value reads LiveSnapshot, so each is announced here. Afterwards
                // LastSnapshotTime is stamped with the current time, even when the new value is
                // null, and the backup flags are recomputed against the new snapshot.
                OnPropertyChanged(nameof(LiveSnapshot));
                OnPropertyChanged(nameof(LiveFileCount));
                OnPropertyChanged(nameof(LiveTotalSize));
                OnPropertyChanged(nameof(LiveTotalSizeString));
                OnPropertyChanged(nameof(HasLiveFiles));
                OnPropertyChanged(nameof(AbgabeLautMeldungLeer));
                OnPropertyChanged(nameof(AbgabeHerunterladbar));
                OnPropertyChanged(nameof(UnchangedFileCount));
                OnPropertyChanged(nameof(AllFilesUnchanged));
                OnPropertyChanged(nameof(HasUnchangedFiles));
                OnPropertyChanged(nameof(IsLive));
                OnPropertyChanged(nameof(LastSnapshotTimeString));
                LastSnapshotTime = DateTime.Now;
                UpdateBackupStatus();
            }
        }

        /// <summary>
        /// Zeitpunkt des letzten Snapshot-Empfangs vom Client (für Live-Status)
        /// </summary>
        private DateTime? _lastSnapshotTime;
        [JsonIgnore]
        public DateTime? LastSnapshotTime
        {
            get { return _lastSnapshotTime; }
            set
            {
                _lastSnapshotTime = value;
                OnPropertyChanged(nameof(LastSnapshotTime));
                OnPropertyChanged(nameof(IsLive));
                OnPropertyChanged(nameof(LastSnapshotTimeString));
            }
        }

        /// <summary>
        /// Gibt an, ob der Client noch aktiv sendet (Snapshot in den letzten 2 Minuten)
        /// </summary>
        [JsonIgnore]
        public bool IsLive
        {
            get
            {
                // Computed on each read; within this class IsLive notifications are raised only by
                // the LiveSnapshot and LastSnapshotTime setters, not when time passes. A snapshot
                // received at 10:00 reads as live until just before 10:02.
                if (!LastSnapshotTime.HasValue) return false;
                var timeSince = DateTime.Now - LastSnapshotTime.Value;
                return timeSince.TotalMinutes < 2;
            }
        }

        [JsonIgnore]
        public string LastSnapshotTimeString
        {
            get
            {
                if (!LastSnapshotTime.HasValue) return "";
                // Local time formatted as hours and minutes, for example "14:05"; empty when
                // nothing has been received.
                return LastSnapshotTime.Value.ToString("HH:mm");
            }
        }

        /// <summary>
        /// Zeitpunkt der letzten erfolgreichen Sicherung vom Client
        /// </summary>
        private DateTime? _lastBackupTime;
        public DateTime? LastBackupTime
        {
            get { return _lastBackupTime; }
            set
            {
                _lastBackupTime = value;
                OnPropertyChanged(nameof(LastBackupTime));
                OnPropertyChanged(nameof(LastBackupTimeString));
                // A new backup time can change which snapshot files count as backed up, so the
                // status is recomputed.
                UpdateBackupStatus();
            }
        }

        /// <summary>
        /// Gibt an, ob alle Dateien gesichert wurden (aktuellste Version)
        /// </summary>
        private bool _allFilesBackedUp = false;
        [JsonIgnore]
        public bool AllFilesBackedUp
        {
            get { return _allFilesBackedUp; }
            set
            {
                // Notifies only on a real change; IsExpanded and HasFinalUpload follow the same
                // pattern.
                if (_allFilesBackedUp != value)
                {
                    _allFilesBackedUp = value;
                    OnPropertyChanged(nameof(AllFilesBackedUp));
                }
            }
        }

        /// <summary>
        /// Gibt an, ob der Teilnehmer in der UI aufgeklappt ist (nur für UI-Anzeige)
        /// </summary>
        private bool _isExpanded = false;
        [JsonIgnore]
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                }
            }
        }

        private bool _hasFinalUpload = false;
        public bool HasFinalUpload
        {
            get { return _hasFinalUpload; }
            set
            {
                if (_hasFinalUpload != value)
                {
                    _hasFinalUpload = value;
                    OnPropertyChanged(nameof(HasFinalUpload));
                }
            }
        }

        private ObservableCollection<DataInfo> _files = new ObservableCollection<DataInfo>();

        public ObservableCollection<DataInfo> Files
        {
            get { return _files; }
            set
            {
                _files = value;
                OnPropertyChanged(nameof(Files));
            }
        }

        /// <summary>
        /// Ersetzt die Files-Collection, ohne ein PropertyChanged-Ereignis auszulösen.
        /// </summary>
        public void SetFilesWithoutNotify(ObservableCollection<DataInfo> files)
        {
            // Raises nothing, so the caller must follow up with NotifyFilesChanged;
            // Exam.ReplaceParticipantFiles does both, swapping under the lock and notifying after
            // release.
            _files = files;
        }

        public void NotifyFilesChanged()
        {
            OnPropertyChanged(nameof(Files));
        }

        /// <summary>
        /// Aktualisiert die AllFilesBackedUp-Eigenschaft basierend auf LiveSnapshot und LastBackupTime
        /// </summary>
        private void UpdateBackupStatus()
        {
            // Without a snapshot or without any backup time, nothing can count as backed up.
            if (LiveSnapshot == null || !LastBackupTime.HasValue)
            {
                AllFilesBackedUp = false;
                return;
            }

            bool allBackedUp = true;
            foreach (var file in LiveSnapshot.Files)
            {
                if (!file.IsDirectory)
                {
                    // Setze IsBackedUp pro Datei
                    file.IsBackedUp = file.DateModified <= LastBackupTime.Value;
                    
                    if (!file.IsBackedUp)
                    {
                        allBackedUp = false;
                    }
                }
            }

            // An empty snapshot gives false rather than a vacuous true.
            AllFilesBackedUp = allBackedUp && LiveSnapshot.FileCount > 0;
        }

        [JsonIgnore]
        public bool SupportsDirectDownload { get; set; } = false;

        [JsonIgnore]
        public bool AbgabeLautMeldungLeer => LiveSnapshot != null && LiveTotalSize == 0;

        /// <summary>
        /// Without a snapshot, downloadable means the participant's name differs from the
        /// not-logged-in default; with a snapshot, the reported total size must be above zero.
        /// </summary>
        [JsonIgnore]
        public bool AbgabeHerunterladbar => LiveSnapshot == null
            ? FullName != NichtAngemeldet
            : LiveTotalSize > 0;

        /// <summary>
        /// Counts non-directory files flagged as unchanged; 0 when there is no snapshot or no file
        /// list.
        /// </summary>
        [JsonIgnore]
        public int UnchangedFileCount => LiveSnapshot?.Files?.Count(f => !f.IsDirectory && f.IsUnchanged) ?? 0;

        [JsonIgnore]
        public bool AllFilesUnchanged
        {
            get
            {
                // Requires a non-zero file count and at least one non-directory file, so an empty
                // snapshot gives false; three files, all unchanged, give true.
                if (LiveSnapshot?.Files == null || LiveFileCount == 0)
                    return false;
                var total = LiveSnapshot.Files.Count(f => !f.IsDirectory);
                return total > 0 && UnchangedFileCount == total;
            }
        }

        [JsonIgnore]
        public bool HasUnchangedFiles => UnchangedFileCount > 0;

        [JsonIgnore]
        public int LiveFileCount => LiveSnapshot?.FileCount ?? 0;

        [JsonIgnore]
        public long LiveTotalSize => LiveSnapshot?.TotalSize ?? 0;

        [JsonIgnore]
        public string LiveTotalSizeString
        {
            get
            {
                // Zero or negative sizes give an empty string rather than "0 B".
                if (LiveTotalSize <= 0) return "";
                return FormatSize(LiveTotalSize);
            }
        }

        [JsonIgnore]
        public bool HasLiveFiles => LiveFileCount > 0;

        [JsonIgnore]
        public string LastBackupTimeString
        {
            get
            {
                // Shows hours, minutes and seconds of the local backup time, or the fixed text
                // "Nicht gesichert" when none was recorded.
                if (!LastBackupTime.HasValue) return "Nicht gesichert";
                return LastBackupTime.Value.ToString("HH:mm:ss");
            }
        }

        private static string FormatSize(long sizeBytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            double len = sizeBytes;
            // Divides by 1024 until below 1024 or until GB is reached: 1536 gives "1.5 KB" in a
            // culture that uses a dot as the decimal sign, and 5 TiB stays at "5120 GB" because no
            // larger unit exists.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// FullName's default value.
        /// </summary>
        public const string NichtAngemeldet = "nicht angemeldet";
    }
}
