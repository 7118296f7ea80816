namespace Uploader.Services
{
    /// <summary>
    /// Actions of the service's XML API; the name is sent as the action element.
    /// </summary>
    public enum APIAction
    {
        getuserinfo,
        AddMediaBenchmark,
        GetWatchFolderList
    }

    /// <summary>
    /// Account statuses that may sign in; compared by name with the Status the service returns.
    /// </summary>
    public enum UserStatus
    {
        Active,
        Sub
    }
}
