/*
 * One breadcrumb entry: its kind, entity ID, depth and display name.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public class BreadcrumbModel
    {
        public BreadcrumbType Type { get; set; }

        public Guid Id { get; set; }

        public long Depth { get; set; }

        public string Name { get; set; }
    }
}
