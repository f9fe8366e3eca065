internal interface IClientSocket
{
    void ReleaseSocket();
}
