// Stand-in for the SDK's portal types: a printer-as-a-service order and its stages.
using System.Collections.Generic;

namespace HP.Jarvis.SwaggerSvcs.Portal
{
    public enum PaaSObjectStage
    {
        ORDER_PLACED,
        ORDER_SHIPPED,
        ORDER_ARRIVED
    }

    public class PaaSObject
    {
        public PaaSObjectStage Stage { get; set; }
        public List<string> Link_names { get; set; }
        public string Uuid { get; set; }
        public string Product_number { get; set; }
        public string Date_of_purchase { get; set; }
        public string Shipping_date { get; set; }
    }
}
