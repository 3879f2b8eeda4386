namespace ElmeZa.Contracts
{
    /// <summary>
    /// 外掛程式提供授權 GUID 的介面；DriverInstance.ActivateGUIDLicense 從 Plugins 資料夾載入實作。
    /// </summary>
    public interface IGuidProvider
    {
        string[] GetGuid();
    }
}
