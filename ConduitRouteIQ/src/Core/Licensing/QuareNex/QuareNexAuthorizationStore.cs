/*
 * Keeps the cached online authorization as JSON in one file, authorization.json, inside the given
 * directory or else a ConduitRouteIQ folder under the per-user application-data path. Load, Save
 * and Clear each catch any exception, log a warning and then fall back: Load returns null when the
 * file is missing or unreadable, Save returns false, and Clear just stops. Save sets schema
 * version 1 on a record that still has 0, then writes the file through AtomicFile.
 */
using System;
using System.IO;
using ConduitRouteIQ.Utilities;

namespace ConduitRouteIQ.Core.Licensing.QuareNex
{
    /// <summary>
    /// Reads/writes <see cref="AuthorizationRecord"/> at
    /// <c>%AppData%\ConduitRouteIQ\authorization.json</c> using
    /// <see cref="AtomicFile.WriteAllText(string,string)"/>.
    /// Separate from license.json, which holds the trial clock of
    /// <see cref="TrialLicenseService"/>.
    /// </summary>
    public sealed class QuareNexAuthorizationStore
    {
        private readonly ILicenseLog _log;
        private readonly string _filePath;

        public string FilePath
        {
            get { return _filePath; }
        }

        public QuareNexAuthorizationStore(ILicenseLog log, string storeDirectory)
        {
            // A null log is swapped for the shared no-op log, so the warning calls below need no
            // null checks.
            _log = log ?? NullLicenseLog.Instance;
            var dir = storeDirectory;
            // A null or an empty directory both pick the default folder, and that folder is not
            // created here.
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ConduitRouteIQ");
            }
            _filePath = Path.Combine(dir, "authorization.json");
        }

        public AuthorizationRecord Load()
        {
            try
            {
                if (!File.Exists(_filePath)) return null;
                return LicenseJson.Deserialize<AuthorizationRecord>(File.ReadAllText(_filePath));
            }
            catch (Exception ex)
            {
                _log.Warn("Authorization cache unreadable: " + ex.Message);
                return null;
            }
        }

        public bool Save(AuthorizationRecord record)
        {
            try
            {
                // A new record, whose version defaults to 0, is saved as version 1, while a record
                // that already has another version keeps it. A null record throws here and ends up
                // in the catch, which returns false.
                if (record.SchemaVersion == 0) record.SchemaVersion = 1;
                AtomicFile.WriteAllText(_filePath, LicenseJson.Serialize(record));
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn("Could not persist authorization cache: " + ex.Message);
                return false;
            }
        }

        public void Clear()
        {
            try
            {
                if (File.Exists(_filePath)) File.Delete(_filePath);
            }
            catch (Exception ex)
            {
                _log.Warn("Could not clear authorization cache: " + ex.Message);
            }
        }
    }
}
