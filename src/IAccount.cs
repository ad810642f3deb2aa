namespace MinoTia.WMI_UserGroup
{
    /// <summary>
    /// Marks the accounts and mappings that the account lists hold.
    /// </summary>
    public interface IAccount
    {
    }
}
