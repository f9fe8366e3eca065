internal interface IManagedSocket
{
    bool IsSocketOpen();
    
    object CreateSyncRoot();
    
    void ReleaseSocket();
}
