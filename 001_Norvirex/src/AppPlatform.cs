using System;
using System.Threading.Tasks;

namespace Norvirex;

/// <summary>
/// The platform surface the shared app still leans on: a style-matched web session
/// (Google sign-in, PayPal link, …), Norvirex's own passkey API on the platform layer, and the
/// system browser.
/// </summary>
public interface AppPlatform
{
    /// <summary>
    /// Completes with the URL the session was redirected to on callbackScheme, which carries
    /// whatever the sign-in flow returned.
    /// </summary>
    Task<Uri> webAuth(Uri url, string callbackScheme);

    /// WebAuthn assertion: request JSON → response JSON, via Norvirex's own API on the
    /// platform layer. Throws PasskeyException (kind=cancelled → silent).
    Task<string> passkeyGet(string requestJson);

    /// Android Credential Manager "create public key credential". The iOS dialect
    /// replaces the platform method with ASAuthorizationPlatformPublicKeyCredential
    /// Provider.createCredentialRegistrationRequest(...).
    Task<string> passkeyCreate(string requestJson);

    /// Opens the URL in the system browser.
    bool open(Uri url);

    /// Conditional-UI passkey auto-fill (Credential Manager getCredential with
    /// GetPublicKeyCredentialOption.autoSelectEnabled). Cancel → silent;
    /// no credential → the base's cancelled, which the caller treats as silence too.
    Task<string> passkeyAutoFill(string requestJson) => Task.FromException<string>(
            new PasskeyException(PasskeyError.cancelled, ""));

    /// Stops the auto-fill: the 2FA screen left (the cue hydrated, or a request ran). A
    /// pending pick dismissal is not an error.
    void passkeyAutoFillStop() {}

    /// Apple native sign-in. Stubbed here so the method always resolves: the base
    /// completes with null, the same as a cancel.
    Task<(string idToken, string nonce)?> appleSignIn(string nonceHash)
        => Task.FromResult<(string idToken, string nonce)?>(null);

    /// Forgets the bank-link web session: the next Link Bank connect signs in afresh
    /// instead of the web layer's remembered session. No-op where the web layer keeps
    /// none.
    void forgetBankSession() {}
}

/// <summary>
/// The kind is what callers branch on; cancelled is meant to be swallowed without a message.
/// </summary>
public sealed class PasskeyException(PasskeyError kind, string message = "") : Exception(message)
{
    public PasskeyError kind { get; } = kind;
    /// <summary>
    /// Kept beside Exception.Message so callers read the same lowercase shape as kind.
    /// </summary>
    public string message { get; } = message;
}
