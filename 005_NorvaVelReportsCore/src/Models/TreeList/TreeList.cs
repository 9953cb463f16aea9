/*
 * Loads a tree of rows from XML. The serializer fills TreeList with column definitions and a flat
 * list of nodes, each with an Id, a ParentId and an array of cell values. Both ImportFromXml
 * overloads then call RebuildTree, which nests every node under its parent and leaves only
 * top-level nodes in TreeList.Nodes. The NodesExtensions helpers read the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;

namespace NorvaVel.Reports.Core.Models.TreeList
{
    public class Column
    {
        public string ColumnName { get; set; }
        public string ColumnType { get; set; }
    }

    [XmlType("Node")]
    public class TreeListNode
    {
        [XmlAttribute("Id")]
        public Int32 Id { get; set; }

        [XmlAttribute("ParentId")]
        public Int32 ParentId { get; set; }

        [XmlArray("NodeData")]
        [XmlArrayItem("Cell", Namespace = "")]
        public object[] Cells;

        /// <summary>
        /// Not serialized; it is filled only by RebuildTree, so after plain deserialization every
        /// node's child list is empty.
        /// </summary>
        [XmlIgnore]
        public List<TreeListNode> Nodes { get; set; } = new List<TreeListNode>();
    }
    [XmlRoot(ElementName = "TreeList")]
    public class TreeList
    {
        [XmlArray("Columns")]
        public List<Column> Columns { get; set; }

        [XmlArray("Nodes")]
        public List<TreeListNode> Nodes { get; set; }

        public static TreeList ImportFromXml(string xml)
        {
            // An empty string throws the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(xml))
                throw new ArgumentNullException("xml");
            TreeList treeList = null;
            XmlSerializer serializer = new XmlSerializer(typeof(TreeList));
            using (StringReader reader = new StringReader(xml))
            {
                treeList = (TreeList)serializer.Deserialize(reader);
            }
            if (treeList != null)
            {
                treeList.RebuildTree();
            }

            return treeList;
        }

        public static TreeList ImportFromXml(MemoryStream xmlStream)
        {
            if (xmlStream == null)
                throw new ArgumentNullException("xmlStream");
            XmlSerializer serializer = new XmlSerializer(typeof(TreeList));
            // A zero-length stream skips deserialization, and the new TreeList it returns has null
            // Columns and Nodes rather than empty lists.
            if(xmlStream.Length == 0)
            {
                return new TreeList();
            }

            TreeList treeList = (TreeList)serializer.Deserialize(xmlStream);

            if (treeList != null)
            {
                treeList.RebuildTree();
            }

            return treeList;
        }
    }

    public static class NodesExtensions
    {
        public static TreeListNode FirstNode(this List<TreeListNode> nodes)
        {
            if (nodes.Count == 0)
                return null;
            return nodes[0];
        }
        public static TreeListNode LastNode(this List<TreeListNode> nodes)
        {
            if (nodes.Count == 0)
                return null;
            return nodes[nodes.Count - 1];
        }
        /// <summary>
        /// Returns null for a null node or a negative index. When index is 5 or 6 and that cell is
        /// null, true (for 5) or false (for 6) is written back into Cells, so the node itself
        /// changes and later reads see the stored value.
        /// </summary>
        public static object GetValue(this TreeListNode node, int index)
        {
            if (node == null || index < 0)
                return null;
            if (index == 5 && node.Cells[5] == null)
            {
                node.Cells[index] = true;
            }
            if (index == 6 && node.Cells[6] == null)
            {
                node.Cells[index] = false;
            }
            return node.Cells[index];
        }
        /// <summary>
        /// One pass in list order: a node joins its parent's Nodes only if that parent appeared
        /// earlier and ParentId is not negative; otherwise it becomes a root. Example: Ids 1
        /// (ParentId -1), 2 (ParentId 1), 3 (ParentId 2) give root 1 with child 2 and grandchild 3;
        /// ordered 3, 1, 2 instead, node 3 becomes a second root. A repeated Id makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        public static void RebuildTree(this TreeList treeList)
        {
            List<TreeListNode> rootNodes = new List<TreeListNode>();
            Dictionary<int, TreeListNode> dictionary = new Dictionary<int, TreeListNode>();
            if (treeList.Nodes == null)
                return;
            foreach (TreeListNode node in treeList.Nodes)
            {
                if (dictionary.ContainsKey(node.ParentId) && node.ParentId >= 0)
                {
                    dictionary[node.ParentId].Nodes.Add(node);
                }
                else
                {
                    rootNodes.Add(node);
                }
                dictionary.Add(node.Id, node);
            }
            // The first node always becomes a root because the dictionary starts empty, so Nodes
            // is replaced whenever it held any nodes and an empty list is left as it is.
            if (rootNodes.Any())
            {
                treeList.Nodes = rootNodes;
            }
        }
    }
}
