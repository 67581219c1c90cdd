/*
 * Internal attribute that stores one name string, given to its constructor, in Name.
 */
using System;
namespace Allabex.Orchard.Libs.EgrulServiceClient.Attributes 
{
    internal class MapAttribute: Attribute
    {
        public MapAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
