namespace Galnelor.ValneLix.AuthorizationModule
{
    /// <summary>
    /// Being const, these values are copied into any assembly that uses them, so changing one
    /// requires rebuilding those callers.
    /// </summary>
    public static class Constants
    {
        public const string AdministratorGroup = "Administrators";
        public const string AuthorizationAdministratorRole = "view_authorization";
        /// <summary>
        /// Formato para un rol de servicio.
        /// </summary>
        public const string ServiceRoleFormat = "service_{0}_{1}";
        /// <summary>
        /// Formato para un rol default de categoria.
        /// </summary>
        public const string CategoryDefaultRoleFormat = "category_{0}_default_{1}";
        /// <summary>
        /// Rol master de categoria.
        /// </summary>
        public const string CategoryDefaultMasterRole = "category_default_manage";
        /// <summary>
        /// Formato para menú de categoria.
        /// </summary>
        public const string CategoryMenuRoleFormat = "category_{0}_menu";

        /// <summary>
        /// For example, string.Format(ServiceRoleFormat, "abc", RoleTypeRead) yields
        /// "service_abc_read".
        /// </summary>
        public const string RoleTypeRead = "read";
        public const string RoleTypeManage = "manage";

        public const string MemberDisplayName = "AccountName";
    }
}
