/*
 * Column-group tree node: ColValues lists child ColGroup nodes and stays null until assigned; each
 * node holds display name, caption, key, group, name, ID and index.
 */
using System;
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Models.MDX
{
    public class ColGroup
    {
        public List<ColGroup> ColValues { get; set; }

        public string DisplayName { get; set; }
        public string Caption { get; set; }
        public string MKey { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }

        public string ID { get; set; }
        public int Index { get; set; }
    }
}
