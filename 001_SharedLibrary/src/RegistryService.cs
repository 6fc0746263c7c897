/*
 * Wraps Windows registry work in methods that return true or false instead of throwing. Value and
 * key changes use Microsoft.Win32 on a base key opened for the chosen hive. Export and import
 * instead start regedit through cmd.exe in ExecuteCommand, which judges success from stderr and
 * the exit code. Every public method except ImportKey checks for Windows first and returns false
 * on other systems. The only state is the injected logger, so the calls are independent and need
 * no particular order.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SharedLibrary
{
    public class RegistryService
    {
        private readonly ILogger<RegistryService> _logger;
        public RegistryService(ILogger<RegistryService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Writes HKEY_LOCAL_MACHINE\path and its subtree to the .reg file at savePath. The key is
        /// opened first only to see whether it exists. A missing key is logged and counted as
        /// success, so it returns true and no file is written. Any exception, a non-Windows system
        /// or a failure reported by cmd gives false.
        /// </summary>
        public bool ExportKey(string path, string savePath)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Both strings end up inside double quotes on a cmd line. A quote would close that
                // quoting early, and a CR or LF would end the line so that the rest runs as a new
                // command. Such input is refused before any process starts.
                if (HasUnsafeCommandChars(path) || HasUnsafeCommandChars(savePath))
                {
                    return false;
                }

                try
                {
                    using RegistryKey? key = Registry.LocalMachine.OpenSubKey(path);
                    if (key == null)
                    {
                        _logger.LogInformation($"The key \"{path}\" does not exist.");
                        return true;
                    }

                    // path is relative to the hive, e.g. path SOFTWARE\Foo becomes the argument
                    // HKEY_LOCAL_MACHINE\SOFTWARE\Foo. regedit is a window program, so start /wait
                    // makes cmd wait for it and take its exit code.
                    return ExecuteCommand($"start \"\" /wait regedit /e \"{savePath}\" \"HKEY_LOCAL_MACHINE\\{path}\"");
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Merges a .reg file into the registry with regedit /s, which suppresses regedit's
        /// confirmation prompt. A missing file gives false before any process starts. An exception
        /// while starting or talking to cmd.exe is caught and also gives false.
        /// </summary>
        public bool ImportKey(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    return ExecuteCommand($"start \"\" /wait regedit /s \"{filePath}\"");
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates hive\path\keyName, joining path and keyName with a backslash. For example, path
        /// SOFTWARE\Foo and keyName Bar give SOFTWARE\Foo\Bar. CreateSubKey also creates missing
        /// intermediate keys and opens a key that already exists, so an existing key also gives
        /// true.
        /// </summary>
        public bool CreateKey(RegistryHive hive, string path, string keyName)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    // RegistryView.Default follows the bitness of the current process, so a 32-bit
                    // process on 64-bit Windows works in the 32-bit view.
                    using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey? subKey = key.CreateSubKey(path + "\\" + keyName))
                    {
                        return subKey != null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("Error: " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes the subkey keyName below hive\path. It returns true when the key was deleted,
        /// and also when path or keyName does not exist: a null parent is skipped, and DeleteSubKey
        /// is told not to throw on a missing subkey. If keyName still has subkeys, DeleteSubKey
        /// throws, and that is logged and gives false; DeleteSubKeyTree handles that case.
        /// </summary>
        public bool DeleteKey(RegistryHive hive, string path, string keyName)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey? subKey = key.OpenSubKey(path, true))
                    {
                        subKey?.DeleteSubKey(keyName, false);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("Error: " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes valueName from hive\path. A missing key or a missing value is not an error and
        /// still returns true; the GetValue check only decides whether DeleteValue is called at
        /// all.
        /// </summary>
        public bool DeleteValue(RegistryHive hive, string path, string valueName)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey? subKey = key.OpenSubKey(path, true))
                    {
                        if (subKey != null && subKey.GetValue(valueName) != null)
                        {
                            subKey.DeleteValue(valueName, false);
                        }
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("Error: " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes keyName together with all its subkeys and values below hive\path. Like
        /// DeleteKey, it returns true when either the parent or keyName is missing.
        /// </summary>
        public bool DeleteSubKeyTree(RegistryHive hive, string path, string keyName)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey? subKey = key.OpenSubKey(path, true))
                    {
                        subKey?.DeleteSubKeyTree(keyName, false);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("Error: " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a REG_SZ value and overwrites any existing value of that name. CreateSubKey
        /// creates hive\path and its missing parents first, so this also works on a key that does
        /// not exist yet, unlike CreateQWord, CreateMultiString and CreateExpandString. Failures
        /// are logged as warnings with hive, path and value name as structured fields.
        /// </summary>
        public bool CreateString(RegistryHive hive, string path, string valueName, string value)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey? subKey = key.CreateSubKey(path, true))
                    {
                        if (subKey == null)
                        {
                            _logger.LogWarning(
                                "Registry: {Hive}\\{Pfad} liess sich nicht anlegen — '{Wert}' wurde NICHT gesetzt.",
                                hive, path, valueName);
                            return false;
                        }
                        subKey.SetValue(valueName, value, RegistryValueKind.String);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Registry: '{Wert}' unter {Hive}\\{Pfad} konnte nicht geschrieben werden.",
                        valueName, hive, path);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Same flow as CreateString, for a REG_DWORD. The int is stored as its 32-bit pattern, so
        /// negative numbers are kept; for example, -1 is stored as 0xFFFFFFFF.
        /// </summary>
        public bool CreateDWord(RegistryHive hive, string path, string valueName, int value)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey? subKey = key.CreateSubKey(path, true))
                    {
                        if (subKey == null)
                        {
                            _logger.LogWarning(
                                "Registry: {Hive}\\{Pfad} liess sich nicht anlegen — '{Wert}' wurde NICHT gesetzt.",
                                hive, path, valueName);
                            return false;
                        }
                        subKey.SetValue(valueName, value, RegistryValueKind.DWord);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Registry: '{Wert}' unter {Hive}\\{Pfad} konnte nicht geschrieben werden.",
                        valueName, hive, path);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a REG_QWORD, but only opens hive\path, so it returns false without writing when
        /// the key does not exist. Call CreateKey first when the key may be missing.
        /// </summary>
        public bool CreateQWord(RegistryHive hive, string path, string valueName, long value)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey? subKey = key.OpenSubKey(path, true))
                    {
                        if (subKey == null) return false;
                        subKey.SetValue(valueName, value, RegistryValueKind.QWord);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("Error: " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a REG_MULTI_SZ from the array, with the same missing-key rule as CreateQWord. An
        /// array that contains null makes SetValue throw, which is logged and gives false.
        /// </summary>
        public bool CreateMultiString(RegistryHive hive, string path, string valueName, string[] values)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey? subKey = key.OpenSubKey(path, true))
                    {
                        if (subKey == null) return false;
                        subKey.SetValue(valueName, values, RegistryValueKind.MultiString);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("Error: " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a REG_EXPAND_SZ, which stores text such as %SystemRoot%\Temp as given and leaves
        /// the expansion of %...% to whoever reads it. As in CreateQWord, the key must already
        /// exist.
        /// </summary>
        public bool CreateExpandString(RegistryHive hive, string path, string valueName, string value)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey? subKey = key.OpenSubKey(path, true))
                    {
                        if (subKey == null) return false;
                        subKey.SetValue(valueName, value, RegistryValueKind.ExpandString);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("Error: " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the value contains a double quote, CR or LF. A null value counts as having
        /// none of them.
        /// </summary>
        private static bool HasUnsafeCommandChars(string? value)
        {
            return value != null && value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0;
        }

        /// <summary>
        /// Feeds the command to cmd.exe through standard input rather than as an argument. Returns
        /// false when anything was written to stderr or the command's exit code is non-zero.
        /// </summary>
        private bool ExecuteCommand(string command)
        {
            // cmd.exe runs without shell execute and with all three streams redirected, so the
            // command is sent as input and both output streams can be read back.
            using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
            {
                proc.StartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                proc.Start();

                // Disposing the writer closes cmd's standard input after the two lines, so cmd has
                // nothing more to wait for.
                using (StreamWriter sw = proc.StandardInput)
                {
                    if (sw.BaseStream.CanWrite)
                    {
                        sw.WriteLine(command);
                        // Hands the command's ERRORLEVEL on as cmd's own exit code, which is what
                        // proc.ExitCode reads below. For example, exit code 1 from regedit becomes
                        // ExitCode 1.
                        sw.WriteLine("exit %ERRORLEVEL%");
                    }
                }

                // Both streams are read to their end before WaitForExit, so these reads return
                // only once cmd has closed them.
                string output = proc.StandardOutput.ReadToEnd();
                string errorOutput = proc.StandardError.ReadToEnd();
                proc.WaitForExit();

                // Any text on stderr counts as failure even with exit code 0, and a non-zero exit
                // code counts as failure even when stderr is empty.
                if (!string.IsNullOrEmpty(errorOutput) || proc.ExitCode != 0)
                {
                    _logger.LogError("Error while executing command \"{Command}\"! {Error}", command, errorOutput);
                    return false;
                }
                _logger.LogInformation("Command executed successfully. Output: " + output);
                return true;
            }
        }
    }
}
