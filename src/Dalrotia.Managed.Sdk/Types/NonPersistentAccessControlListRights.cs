/*
 * Bit-flag access rights with values that can be combined with bitwise OR; AccessTypeNone (zero)
 * means no access.
 */
namespace Dalrotia.Managed.Sdk.Types
{
    public enum NonPersistentAccessControlListRights : uint
    {
        AccessTypeNone = 0x0,
        AccessTypeRead = 0x1,
        AccessTypeWrite = 0x2,
        AccessTypeExecute = 0x4,
        AccessTypeRename = 0x8,
        AccessTypeDelete = 0x10,
        /// <summary>
        /// AccessTypeAll is only read, write and execute (0x7), so rename and delete are not part
        /// of it.
        /// </summary>
        AccessTypeAll = (AccessTypeRead | AccessTypeWrite | AccessTypeExecute)
    }
}
