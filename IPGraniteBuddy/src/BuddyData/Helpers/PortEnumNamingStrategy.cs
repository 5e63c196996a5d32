/*
 * Json.NET naming strategy that puts "p" before every resolved name, so Name becomes pName.
 */
using Newtonsoft.Json.Serialization;

namespace BuddyData.Helpers
{
    public class PortEnumNamingStrategy : DefaultNamingStrategy
    {
        protected override string ResolvePropertyName(string name)
        {
            return base.ResolvePropertyName(name).Insert(0, "p");
        }
    }
}
