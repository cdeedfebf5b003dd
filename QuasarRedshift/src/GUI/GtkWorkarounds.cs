/*
 * Extension methods that put a NodeStore on a NodeView both through the public NodeStore property
 * and by writing the same store into the view's private "store" field with reflection.
 */
using System;
using System.Reflection;
using Gtk;

namespace Quasar.Redshift.GUI
{
    public static class GtkWorkarounds
    {
        public static void SetNodeViewStore(this NodeView nodeview, Type type)
        {
            NodeStore store = new NodeStore(type);
            nodeview.NodeStore = store;
            // If the field is absent, GetField returns null and SetValue throws
            // NullReferenceException.
            typeof(NodeView).GetField("store", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(nodeview, store);
        }

        public static void SetNodeViewStore(this NodeView nodeview, NodeStore nodestore)
        {
            nodeview.NodeStore = nodestore;
            typeof(NodeView).GetField("store", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(nodeview, nodestore);
        }
    }
}
