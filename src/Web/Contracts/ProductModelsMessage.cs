using System.Collections.Generic;
using WelriFen.Extension.Contracts.Product;
using Newtonsoft.Json;

namespace WelriFen.Extension.Web.Contracts
{
    /// <summary>
    /// The page asks for the chat models with it, and gets the list back in the same command.
    /// </summary>
    internal class ProductModelsMessage : IDEWebMessage<ProductModelsParams>
    {
        public static readonly string CMD = "telralio/product-models";

        public ProductModelsMessage()
        {
            Command = CMD;
        }
    }

    internal class ProductModelsParams
    {
        [JsonProperty("productModels")]
        public List<ModelConfiguration> ProductModels { get; set; }
    }
}
