/*
 * Holds one node id string and a list of node id strings.
 */
using System.Collections.Generic;

namespace BRINOFEN.Base.Models.Content.Helpers
{
    public class WidgetContentNodes
    {
        public string SingleNode { get; set; }
        public List<string> MultipleNodes { get; set; }
    }
}
