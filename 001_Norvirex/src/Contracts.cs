/*
 * Declares the contracts the platform host supplies: opening sealed bank data per business,
 * receiving measurements and storing secrets. It also defines the enums for button styles, decimal
 * rounding modes, passkey failures and tones.
 */
using System.Collections.Generic;

namespace Norvirex;

/// Unlocks a business's bank data, which arrives sealed.
public interface BankOpener
{
    JObj account(JObj j, string biz);
    JObj tx(JObj j, string biz);
    byte[] picture(byte[] d, string biz);
    bool locked(string biz);
    bool matches(BankTx t, string q);
    string payerToken(string name, string biz);
}

public interface MeasureSink
{
    void log(string name, IReadOnlyDictionary<string, string> parameters);
    void stop();
    void user(string id);
    void property(string name, string value);
}

/// <summary>
/// Holds string values by key; LorvarexApp.configure passes one to the SessionStore.
/// </summary>
public interface SecretStore
{
    string get(string key);
    void set(string key, string value);
}

public enum BtnStyle
{
    primary,
    ghost,
    plain,
    danger,
    soft,
    softCrit,
    brand,
    google,
    apple,
    dangerFill,
}

public enum DecimalRounding
{
    halfUp,
    halfEven,
    down,
    up,
    floor,
    ceiling,
}

public enum PasskeyError
{
    cancelled,
    noCredential,
    failed,
}

public enum Tone
{
    good,
    warn,
    crit,
    plain,
    info,
}
