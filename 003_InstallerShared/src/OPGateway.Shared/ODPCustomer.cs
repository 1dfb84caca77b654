namespace Galbemex.Services.OPGateway.Shared
{
    public class ODPCustomer
    {
        public long Id { get; set; }
    }
}
