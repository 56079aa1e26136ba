/*
 * Holds the services every screen shares in one static instance, which configure builds. It
 * creates them in dependency order: the session store first, then the UI language chosen from the
 * store's saved language and the device languages, then Http over the store, the API over Http,
 * and Measure over the optional sink and the store.
 */
using System.Collections.Generic;

namespace Norvirex;

/// The services every screen shares, built once when the platform host starts.
public sealed class LorvarexApp
{
    public SessionStore store { get; }
    public Http http { get; }
    public LorvarexApi api { get; }
    public Measure measure { get; }
    public AppPlatform platform { get; }

    LorvarexApp(SessionStore store, Http http, LorvarexApi api, Measure measure, AppPlatform platform)
    {
        this.store = store;
        this.http = http;
        this.api = api;
        this.measure = measure;
        this.platform = platform;
    }

    /// <summary>
    /// Null until configure runs; calling configure again replaces it with new services.
    /// </summary>
    public static LorvarexApp instance { get; private set; } = null!;

    public static void configure(string defaultServer, SecretStore secrets, Prefs prefs, AppPlatform platform,
                                 string userAgent, IEnumerable<string> deviceLanguages, MeasureSink? measureSink = null)
    {
        var store = new SessionStore(defaultServer, secrets, prefs);
        I18n.decide(store.lang, deviceLanguages, I18n.bundled);
        var http = new Http(store, userAgent);
        var api = new LorvarexApi(http);
        var measure = new Measure(measureSink, store);
        instance = new LorvarexApp(store, http, api, measure, platform);
    }
}
