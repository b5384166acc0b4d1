/// <summary>
/// Per-device store for identities; a device's info makes one when it is created.
/// </summary>
internal sealed class IdentityCache
{
}
