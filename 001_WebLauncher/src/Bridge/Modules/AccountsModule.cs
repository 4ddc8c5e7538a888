using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WebLauncher.UtillsClasses;
using WebLauncher.ViewModels;

namespace WebLauncher.Bridge.Modules
{
    /// <summary>
    /// Saved accounts and which one is selected.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Passwords never cross the bridge. There is no <c>add</c> here: what the page needs is the list,
    /// the selection, and removal.
    /// </para>
    /// <para>
    /// Selection is an index into the list, held once in this module.
    /// </para>
    /// </remarks>
    public class AccountsModule : IBridgeModule
    {
        private readonly IAccountsStorage _storage;
        private readonly List<LoginVM> _accounts = new List<LoginVM>();
        private readonly object _gate = new object();
        /// <summary>
        /// -1 means no selection. Selected and List also treat any index outside the list as no
        /// selection.
        /// </summary>
        private int _selected = -1;
        private bool _loaded;

        public string Domain { get { return "accounts"; } }

        public AccountsModule(IAccountsStorage storage)
        {
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }
            _storage = storage;
        }

        /// <summary>The chosen account, or <c>null</c> when none is selected.</summary>
        public LoginVM Selected
        {
            get
            {
                Load();
                // Load runs first so the index is read against the stored list, not an empty one.
                return _selected >= 0 && _selected < _accounts.Count ? _accounts[_selected] : null;
            }
        }

        public object Invoke(string action, JObject args)
        {
            switch (action)
            {
                case "list": return List();
                case "select": return Select(args);
                case "remove": return Remove(args);
                default: throw new BridgeException("unknown_action", action);
            }
        }

        private object List()
        {
            Load();
            var items = new List<object>();
            for (int i = 0; i < _accounts.Count; i++)
            {
                items.Add(new
                {
                    id = i,
                    name = _accounts[i].Name,
                    login = _accounts[i].Login,
                    selected = i == _selected
                });
            }
            return items;
        }

        /// <summary>Selects an account by id. Other modules call this rather than reaching into the list.</summary>
        public void Select(int id)
        {
            RequireAccount(id);
            // Choosing the account that is already selected skips the storage write.
            if (id == _selected)
            {
                return;
            }

            for (int i = 0; i < _accounts.Count; i++)
            {
                // The IsSelected flags are kept in step with the index, so the stored copy records
                // the selection and Load can read it back.
                _accounts[i].IsSelected = i == id;
            }
            _selected = id;
            // The whole list is rewritten on every change.
            _storage.Write(AccountStore.Serialize(_accounts.ToArray()));
        }

        /// <summary>Removes by id, moves the selection with the list, and returns the fresh list.</summary>
        public object Remove(int id)
        {
            RequireAccount(id);

            _accounts.RemoveAt(id);

            // The selection is an index, so moving the list moves it with it.
            if (_selected == id)
            {
                _selected = -1;
            }
            else if (_selected > id)
            {
                _selected--;
            }

            _storage.Write(AccountStore.Serialize(_accounts.ToArray()));
            return new { removed = id, accounts = List() };
        }

        /// <summary>Loads the list so an id coming off the wire can be checked before it is used.</summary>
        public void RequireAccount(int id)
        {
            Load();
            if (id < 0 || id >= _accounts.Count)
            {
                throw new BridgeException("no_account", "no account with id " + id);
            }
        }

        private object Select(JObject args)
        {
            var idToken = args["id"];
            // Only a JSON integer is accepted. A string "2" or a float 2.0 is refused.
            if (idToken == null || idToken.Type != JTokenType.Integer)
            {
                throw new BridgeException("bad_args", "id must be an integer");
            }

            int id = (int)idToken;
            Select(id);
            return new { selected = id };
        }

        private object Remove(JObject args)
        {
            var idToken = args["id"];
            if (idToken == null || idToken.Type != JTokenType.Integer)
            {
                throw new BridgeException("bad_args", "id must be an integer");
            }

            return Remove((int)idToken);
        }

        private void Load()
        {
            lock (_gate)
            {
                if (_loaded)
                {
                    return;
                }

                LoginVM[] stored = AccountStore.Deserialize(_storage.Read());
                // Marked loaded before the null check, so a store that yields nothing is not read
                // again on every call.
                _loaded = true;
                if (stored == null)
                {
                    return;
                }

                _accounts.AddRange(stored);

                // Trust only one selection.
                for (int i = 0; i < _accounts.Count; i++)
                {
                    if (_accounts[i].IsSelected)
                    {
                        _selected = i;
                        break;
                    }
                }
            }
        }
    }
}
