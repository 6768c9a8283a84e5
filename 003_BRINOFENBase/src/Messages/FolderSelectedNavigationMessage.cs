/*
 * Carries a folder's id, name and type, all as plain strings.
 */
using System;

namespace BRINOFEN.Base.Messages
{
    public class FolderSelectedNavigationMessage
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
