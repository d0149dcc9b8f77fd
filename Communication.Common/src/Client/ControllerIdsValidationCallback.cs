/*
 * An asynchronous yes-or-no check over a controller's boiler information and customer information.
 */
using System.Threading.Tasks;
using Communication.Common.Api.Requests.Info;

namespace Communication.Common.Client
{
    public delegate Task<Boolean> ControllerIdsValidationCallback(BoilerInformation boilerInfos,
        CustomerInformation customerInfos);
}
