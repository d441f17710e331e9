/*
 * Per-install identity contract: install id, registration state, site token storage, and the
 * first-seen and offline-grace markers used for first-use decisions.
 */
using System;

namespace GALLANIX.Desktop.Identity;

public interface IDesktopInstallIdentity
{
    string InstallId { get; }

    bool IsRegistered { get; }
    DateTime? RegisteredUtc { get; }

    string? GetSiteToken();
    void SetSiteToken(string token);
    void Clear();

    DateTime? RegistrationFirstSeenUtc { get; }
    void MarkRegistrationFirstSeen();
    bool OfflineGraceAccepted { get; }
    void AcceptOfflineGrace();
}
