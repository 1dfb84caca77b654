/*
 * The credentials and license key sent with a customers request.
 */
namespace Galbemex.Services.OPGateway.Shared
{
    public class VCGGetCustomersRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string LicenseKey { get; set; }
    }
}
