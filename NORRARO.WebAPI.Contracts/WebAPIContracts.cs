/*
 * WCF service contracts. The empty IVREService is the common base of all three services;
 * ITestService gets Zero through IPublicService and adds GetTime.
 */
using System.ServiceModel;

namespace NORRARO.WebAPI.Contracts
{
    [ServiceContract]
    public interface IVREService
    {
    }

    [ServiceContract]
    public interface IPublicService : IVREService
    {
        [OperationContract]
        int Zero();
    }

    [ServiceContract]
    public interface ISecureService : IVREService
    {
        [OperationContract]
        int Zero();
    }

    [ServiceContract]
    public interface ITestService : IVREService, IPublicService
    {
        [OperationContract]
        string GetTime();
    }
}
