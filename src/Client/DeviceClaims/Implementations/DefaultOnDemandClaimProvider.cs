using System;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
    {
        public long FileSize(string filePath)
        {
            throw new NotImplementedException();
        }
        public bool FileExists(string filePath)
        {
            throw new NotImplementedException();
        }
        public DateTime FileCreated(string filePath)
        {
            throw new NotImplementedException();
        }
        public DateTime FileUpdated(string filePath)
        {
            throw new NotImplementedException();
        }
        public string FileVersion(string filePath)
        {
            throw new NotImplementedException();
        }
        public string FileSHA512(string filePath)
        {
            throw new NotImplementedException();
        }
        public bool ProcessRunning(string processName)
        {
            throw new NotImplementedException();
        }
        public ComparableList ProcessList()
        {
            throw new NotImplementedException();
        }
        public bool ServiceRunning(string serviceName)
        {
            throw new NotImplementedException();
        }
        public ComparableList ServiceList()
        {
            throw new NotImplementedException();
        }
        public bool RegExists(string path)
        {
            throw new NotImplementedException();
        }
        public string RegQuery(string path)
        {
            throw new NotImplementedException();
        }
    }
}
