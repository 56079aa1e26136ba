using System.Collections.Generic;

namespace Norvirex;

/// <summary>What the app reports about itself. Example: <c>new Me { measureOff = true }</c> turns this off as soon as the server learns it.</summary>
public sealed class Measure
{
    /// <summary>Stops the sink at once when counting was already turned off.</summary>
    public Measure(MeasureSink? sink, SessionStore store)
    {
        this.sink = sink;
        this.store = store;
        // Stops at once when consent was already withdrawn in an earlier session, before any event
        // can reach the sink.
        if (store.measureOff) sink?.stop();
    }

    private readonly MeasureSink? sink;
    private readonly SessionStore store;
    private readonly object gate = new();
    private string lastScreen = "";
    private string lastLang = "";
    private string? heldLogin;

    /// <summary>Example: <c>view("register")</c> after <c>view("register")</c> again sends nothing. Null is ignored.</summary>
    public void view(string screen)
    {
        lock (gate)
        {
            // Repeat views of the same screen are dropped. Only a change of screen is sent.
            if (screen is null || screen == lastScreen) return;
            lastScreen = screen;
            send("screen_view", new Dictionary<string, string> { ["screen_name"] = screen, ["screen_class"] = "app" });
        }
    }

    /// <summary>Example: <c>step("trust_move")</c> records a funnel step with no parameters.</summary>
    public void step(string name)
    {
        lock (gate) send(name, new());
    }

    /// <summary>
    /// Funnel step. Example: <c>event("login", "pin")</c> is held until <see cref="me"/> and sent there.
    /// Example: <c>event("case_create", "manual")</c> sends right away with method "manual".
    /// </summary>
    public void @event(string name, string method)
    {
        lock (gate)
        {
            // Only the latest login method is held. A second login before me replaces the first.
            if (name == "login") { heldLogin = method; return; }
            send(name, new Dictionary<string, string> { ["method"] = method });
        }
    }

    /// <summary>After a restore: applies consent and the held login. Example: <c>me(new Me { measureOff = true })</c> stops counting at once from then on.</summary>
    public void me(Me m)
    {
        lock (gate)
        {
            // Consent only ever moves to off here. A later Me without measureOff does not turn
            // counting back on.
            if (m.measureOff && !store.measureOff)
            {
                store.measureOff = true;  // remembered next launch, so nothing is sent before the server asks
                sink?.stop();
            }
            // The user id is set before the held login is sent, so that event carries the user.
            if (!store.measureOff) sink?.user(m.userId);
            var method = heldLogin;
            if (method is not null)
            {
                // Cleared even when counting is off, in which case send drops it and the login is
                // never reported.
                heldLogin = null;
                send("login", new Dictionary<string, string> { ["method"] = method });
            }
        }
    }

    /// <summary>Like "logged out": the next login counts as new.</summary>
    public void signedOut() => sink?.user(null);

    /// <summary>
    /// Callers hold gate, which guards lastScreen, lastLang and heldLogin.
    /// </summary>
    private void send(string name, Dictionary<string, string> parameters)
    {
        // While counting is off, nothing goes out, not even the language property.
        if (store.measureOff) return;
        var lang = I18n.lang;
        // The language property goes out only when it changes, and always just before the event
        // that first sees the new value.
        if (lang != lastLang)
        {
            lastLang = lang;
            sink?.property("norvirex_language", lang);
        }
        sink?.log(name, parameters);
    }
}
