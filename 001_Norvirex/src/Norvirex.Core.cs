/*
 * Turns parsed JSON objects into typed records. Most records carry a static of factory that reads
 * named keys from a JObj and copies them into the record's members. EmailResult and BaseCancel are
 * positional records; Consent, AIConnection and ZapConnection set their properties through object
 * initializers. AIConnections groups a VList of AIConnection with a url and a canIssue flag.
 */
using System.Net.Http;
using System.Text.Json;



namespace Norvirex
{
    public sealed record EmailResult(string status, string message, string link) {
        /// <summary>
        /// A null JObj gives back null rather than a record, so callers must check the result
        /// before using it.
        /// </summary>
        public static EmailResult of(JObj j) { if (j == null) return null; return new EmailResult(j.text("status"), j.text("message"), j.str("link")); }}
    public sealed record BaseCancel(bool cancelled, string message) {
        public static BaseCancel of(JObj j) { if (j == null) return null; return new BaseCancel(j.@bool("cancelled"), j.text("message")); }}
    public sealed record Consent {
        public bool configured { get; set; }
        public bool sandbox { get; set; }
        public bool connected { get; set; }
        public string status { get; set; }
        public string expiresAt { get; set; }
        /// <summary>
        /// Nullable, unlike the bool flags beside it, so it can hold no value as well as a count of
        /// days.
        /// </summary>
        public int? daysLeft { get; set; }
        public bool warn { get; set; }
        public bool expired { get; set; }
        public string lastError { get; set; }
        public string consentedAt { get; set; }
        /// <summary>
        /// Each property is read from the JSON key that has the same name as the property.
        /// </summary>
        public static Consent of(JObj j) {
            return new Consent {
                configured = j.@bool("configured"),
                sandbox = j.@bool("sandbox"),
                connected = j.@bool("connected"),
                status = j.str("status"),
                expiresAt = j.str("expiresAt"),
                daysLeft = j.@int("daysLeft"),
                warn = j.@bool("warn"),
                expired = j.@bool("expired"),
                lastError = j.str("lastError"),
                consentedAt = j.str("consentedAt")
            };
        }
    }
    public sealed record AIConnection {
        /// <summary>
        /// The empty-string defaults give these properties a value when an instance is built
        /// without of; of then overwrites them.
        /// </summary>
        public string id { get; set; } = "";
        public string app { get; set; } = "";
        public string userName { get; set; } = "";
        public bool mine { get; set; }
        public bool canIssue { get; set; }
        public string createdAt { get; set; }
        public string lastUsedAt { get; set; }
        public static AIConnection of(JObj j) {
            return new AIConnection {
                id = j.text("id"),
                app = j.text("app"),
                userName = j.text("userName"),
                mine = j.@bool("mine"),
                canIssue = j.@bool("canIssue"),
                createdAt = j.str("createdAt"),
                lastUsedAt = j.str("lastUsedAt")
            };
        }
    }
    /// <summary>
    /// Has no of factory; its list, url and canIssue come in through the constructor.
    /// </summary>
    public sealed record AIConnections(VList<AIConnection> list, string url, bool canIssue);
    public sealed record ZapConnection {
        public string id { get; set; } = "";
        public string kind { get; set; } = "";
        public string app { get; set; } = "";
        public string userName { get; set; } = "";
        public string createdAt { get; set; }
        public string lastAction { get; set; }
        public string lastActionAt { get; set; }
        public static ZapConnection of(JObj j) {
            return new ZapConnection {
                id = j.text("id"),
                kind = j.text("kind"),
                app = j.text("app"),
                userName = j.text("userName"),
                createdAt = j.str("createdAt"),
                lastAction = j.str("lastAction"),
                lastActionAt = j.str("lastActionAt")
            };
        }
    }
}
