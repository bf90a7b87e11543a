/*
 * Pairs a permission id with whether it is accepted or required for a product; built internally
 * while ProductPermissions parses its permission list.
 */
namespace Welronix.Remote.Google.AndroidEMM.Products
{
    public class ProductPermission
    {
        public string PermissionId { get; private set; } = "";
        public ProductPermissionState State { get; private set; } = ProductPermissionState.Required;
        internal ProductPermission(string permissionId, ProductPermissionState state)
        {
            this.PermissionId = permissionId;
            this.State = state;
        }
    }
}
