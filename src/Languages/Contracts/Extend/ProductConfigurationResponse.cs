/*
 * Reuses ProductConfiguration unchanged as the response type and adds no members.
 */
using WelriFen.Extension.Contracts.Product;

namespace WelriFen.Extension.Languages.Contracts.Extend
{
    internal class ProductConfigurationResponse : ProductConfiguration
    {
    }
}
