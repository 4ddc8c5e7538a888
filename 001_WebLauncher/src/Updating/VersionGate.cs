using System;
using System.Collections.Generic;
using WebLauncher.DataContractModels;
using WebLauncher.Diagnostics;
using WebLauncher.UtillsClasses;

namespace WebLauncher.Updating
{
    /// <summary>
    /// Whether the selected server's install may start: the version pair the last clean check
    /// recorded (kept on disk through <see cref="IPatchVersionStorage"/>) against the pair the
    /// mirrors announce now.
    /// </summary>
    public class VersionGate
    {
        private readonly IPatchVersionStorage _storage;
        private readonly object _lock = new object();
        private string _serverId;
        private string _lang;
        private PatchVersionPair _remote;

        public VersionGate(IPatchVersionStorage storage)
        {
            if (storage == null) throw new ArgumentNullException("storage");
            _storage = storage;
        }

        /// <summary>Raised after anything that can change the status.</summary>
        public event Action<VersionGate> Changed;

        public PatchVersionStatus Status
        {
            get { lock (_lock) return PatchVersionStatuses.Decide(StoredUnlocked(), _remote); }
        }

        /// <summary>
        /// A current install starts, and so does one whose last recorded check cannot be compared
        /// now because the mirrors are out of reach.
        /// </summary>
        public bool AllowsLaunch
        {
            get { PatchVersionStatus status = Status; return status == PatchVersionStatus.Current || status == PatchVersionStatus.Offline; }
        }

        /// <summary>The state as the page reads it.</summary>
        public object View()
        {
            lock (_lock)
            {
                PatchVersionPair stored = StoredUnlocked();
                return new
                {
                    server = _serverId,
                    lang = _lang,
                    status = PatchVersionStatuses.Name(PatchVersionStatuses.Decide(stored, _remote)),
                    installed = stored == null ? null : new { client = stored.Client, server = stored.Server },
                    available = _remote == null ? null : new { client = _remote.Client, server = _remote.Server }
                };
            }
        }

        /// <summary>Switches to another server and language; what was fetched for the last one no longer applies.</summary>
        public void Select(string serverId, string lang)
        {
            lock (_lock)
            {
                _serverId = serverId;
                _lang = lang;
                _remote = null;
            }
            RaiseChanged();
        }

        /// <summary>Reads the two manifests' versions; a failure leaves the remote pair unknown.</summary>
        public void Refresh(CdnRouter router, string clientBaseUrl, string serverBaseUrl)
        {
            PatchVersionPair remote;
            try
            {
                UpdateInfoModel client = string.IsNullOrEmpty(clientBaseUrl) ? null : DownloadUtills.GetUpdateInfo(router, clientBaseUrl);
                UpdateInfoModel server = DownloadUtills.GetUpdateInfo(router, serverBaseUrl);
                remote = new PatchVersionPair { Client = client == null ? -1 : client.Version, Server = server.Version };
            }
            catch (Exception error)
            {
                Log.Warn("version: the manifests could not be read: " + error.Message);
                remote = null;
            }
            lock (_lock) _remote = remote;
            RaiseChanged();
        }

        /// <summary>
        /// A check or run that left nothing to do proves the install holds its versions; one that
        /// left work behind proves it does not.
        /// </summary>
        public void RecordOutcome(CheckOutcome outcome)
        {
            if (outcome == null) return;
            lock (_lock)
            {
                Dictionary<string, PatchVersionPair> pairs = PatchVersionBook.Parse(_storage.Read());
                string key = PatchVersionBook.Key(_serverId, _lang);
                if (outcome.NeedsUpdate) pairs.Remove(key);
                else
                {
                    // A clean outcome has just read the manifests, so it also tells what they announce.
                    pairs[key] = new PatchVersionPair { Client = outcome.ClientVersion, Server = outcome.ServerVersion };
                    _remote = pairs[key];
                }
                _storage.Write(PatchVersionBook.Format(pairs));
            }
            RaiseChanged();
        }

        /// <summary>Forgets the selected server's record, so the next start checks again.</summary>
        public void Drop()
        {
            lock (_lock)
            {
                Dictionary<string, PatchVersionPair> pairs = PatchVersionBook.Parse(_storage.Read());
                if (!pairs.Remove(PatchVersionBook.Key(_serverId, _lang))) return;
                _storage.Write(PatchVersionBook.Format(pairs));
            }
            RaiseChanged();
        }

        /// <summary>Forgets every record, for every server.</summary>
        public void ForgetAll()
        {
            lock (_lock) _storage.Write(string.Empty);
            RaiseChanged();
        }

        private PatchVersionPair StoredUnlocked()
        {
            PatchVersionPair stored;
            return PatchVersionBook.Parse(_storage.Read()).TryGetValue(PatchVersionBook.Key(_serverId, _lang), out stored) ? stored : null;
        }

        private void RaiseChanged()
        {
            Action<VersionGate> changed = Changed;
            if (changed != null) changed(this);
        }
    }
}
