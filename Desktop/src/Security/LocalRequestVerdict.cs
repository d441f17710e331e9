/*
 * Result of a local request check: allow, or reject by host or cross-site.
 */
namespace GALLANIX.Desktop.Security;

public enum LocalRequestVerdict
{
    Allow = 0,
    RejectHost = 1,
    RejectCrossSite = 2,
}
