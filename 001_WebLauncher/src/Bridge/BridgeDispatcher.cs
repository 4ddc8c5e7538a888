using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebLauncher.Diagnostics;

namespace WebLauncher.Bridge
{
    /// <summary>
    /// Request framing and routing, with no knowledge of WebView2.
    /// 
    /// Kept free of WebView2 types on purpose so it can be exercised with plain
    /// strings: the dispatch rules (id echo, ok/error shape, verb splitting)
    /// need no browser process to test.
    /// </summary>
    public class BridgeDispatcher
    {
        private readonly Dictionary<string, IBridgeModule> _modules =
            new Dictionary<string, IBridgeModule>(StringComparer.OrdinalIgnoreCase);

        public BridgeDispatcher(IEnumerable<IBridgeModule> modules)
        {
            if (modules == null)
            {
                throw new ArgumentNullException("modules");
            }

            foreach (var module in modules)
            {
                // Domains match in any case. A later module with the same Domain replaces the
                // earlier one, and a null Domain throws.
                _modules[module.Domain] = module;
            }
        }

        /// <summary>
        /// Returns the serialized reply, or null when none is owed.
        /// 
        /// A request with no id gets no answer even on failure — the front end
        /// registered no record of it and would have nowhere to deliver one.
        /// </summary>
        public string Handle(string requestJson)
        {
            var request = Parse(requestJson);
            if (request == null)
            {
                return null;
            }

            // id may be any JSON token and is echoed back unchanged.
            var id = request["id"];
            var verb = request["verb"];

            // A verb that is not a string is treated as missing and gets bad_verb.
            var verbText = verb != null && verb.Type == JTokenType.String ? (string)verb : null;

            string domain;
            string action;
            // "game/start" gives domain "game" and action "start". "/start" and "game/" are
            // rejected. "a/b/c" gives action "b/c".
            if (!TrySplit(verbText, out domain, out action))
            {
                return Failure(id, "bad_verb", "verb must be \"domain/action\"");
            }

            IBridgeModule module;
            if (!_modules.TryGetValue(domain, out module))
            {
                // The reply names the verb that was asked for.
                return Failure(id, "unknown_verb", verbText);
            }

            // A missing args, or one that is not an object, becomes an empty object.
            JObject args = request["args"] as JObject ?? new JObject();

            try
            {
                // Verb and id of every request, so a reported error code can
                // be traced to the call that produced it.
                Log.Info("bridge < " + verbText + " id=" + (id == null ? "-" : id.ToString()));

                var result = module.Invoke(action, args);
                return Success(id, result);
            }
            catch (BridgeException error)
            {
                Log.Warn("bridge ! " + verbText + " " + error.Code + ": " + error.Message
                    + (string.IsNullOrEmpty(error.Detail) ? string.Empty : " | " + error.Detail));
                return Failure(id, error.Code, error.Message);
            }
            catch (Exception error)
            {
                // The page gets only the reference. The exception text stays in the log under the
                // same ref.
                var reference = Log.NewCorrelationId();
                Log.Error("bridge x " + verbText + " ref=" + reference, error);
                return Failure(id, "internal", "ref " + reference);
            }
        }

        /// <summary>
        /// Unparseable input is dropped rather than answered: there is no id
        /// reliable enough to address a reply to.
        /// </summary>
        private static JObject Parse(string requestJson)
        {
            if (string.IsNullOrEmpty(requestJson))
            {
                return null;
            }

            try
            {
                // Valid JSON that is not an object, such as an array, also gives null, with no
                // warning logged.
                return JToken.Parse(requestJson) as JObject;
            }
            catch (JsonException)
            {
                Log.Warn("bridge: unparseable message discarded");
                return null;
            }
        }

        private static bool TrySplit(string verb, out string domain, out string action)
        {
            domain = null;
            action = null;

            if (string.IsNullOrEmpty(verb))
            {
                return false;
            }

            var slash = verb.IndexOf('/');
            if (slash <= 0 || slash == verb.Length - 1)
            {
                return false;
            }

            domain = verb.Substring(0, slash);
            action = verb.Substring(slash + 1);
            return true;
        }

        private static string Success(JToken id, object result)
        {
            if (id == null)
            {
                return null;
            }

            var reply = new JObject();
            reply["id"] = id;
            reply["ok"] = true;
            // Serialized with Json.NET's default settings.
            reply["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result);

            return reply.ToString(Formatting.None);
        }

        private static string Failure(JToken id, string code, string message)
        {
            if (id == null)
            {
                return null;
            }

            var error = new JObject();
            error["code"] = code;
            error["message"] = message ?? string.Empty;

            var reply = new JObject();
            reply["id"] = id;
            reply["ok"] = false;
            reply["error"] = error;

            return reply.ToString(Formatting.None);
        }
    }
}
