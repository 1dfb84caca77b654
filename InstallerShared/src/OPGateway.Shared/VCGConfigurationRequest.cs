/*
 * A customer request that also names the target ODP customer.
 */
namespace Galbemex.Services.OPGateway.Shared
{
    public class VCGConfigurationRequest : VCGGetCustomersRequest
    {
        public long ODPCustomerID { get; set; }
    }
}
