// Part of the stand-in for the DevExpress WPF suite: dock panels as plain tabs.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using DevExpress.Xpf.Docking.Base;

namespace DevExpress.Xpf.Docking
{
    /// <summary>
    /// Holds the layout of the dock panels and closes, restores and activates them through
    /// <see cref="DockController"/>.
    /// </summary>
    public class DockLayoutManager : ContentControl
    {
        /// <summary>
        /// Creates a manager with its controller.
        /// </summary>
        public DockLayoutManager()
        {
            DockController = new DockController(this);
        }

        /// <summary>
        /// Raised after <see cref="DockController"/> closed a panel.
        /// </summary>
        public event EventHandler<DockItemClosedEventArgs> DockItemClosed;

        /// <summary>
        /// Closes, restores and activates the panels.
        /// </summary>
        public DockController DockController { get; }

        internal void OnDockItemClosed(DocumentPanel item)
        {
            DockItemClosed?.Invoke(this, new DockItemClosedEventArgs(item));
        }
    }

    /// <summary>
    /// Closes a panel by taking it out of its group, and restores it to the same place.
    /// </summary>
    public class DockController
    {
        private readonly DockLayoutManager _manager;
        private readonly Dictionary<DocumentPanel, KeyValuePair<DocumentGroup, int>> _closed =
            new Dictionary<DocumentPanel, KeyValuePair<DocumentGroup, int>>();

        internal DockController(DockLayoutManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// Takes <paramref name="item"/> out of its group and raises
        /// <see cref="DockLayoutManager.DockItemClosed"/>; a panel in no group is left as it is.
        /// </summary>
        public void Close(DocumentPanel item)
        {
            var group = item.Parent as DocumentGroup;
            if (group != null)
            {
                _closed[item] = new KeyValuePair<DocumentGroup, int>(group, group.Items.IndexOf(item));
                group.Items.Remove(item);
                _manager.OnDockItemClosed(item);
            }
        }

        /// <summary>
        /// Puts a closed <paramref name="item"/> back where it was; other panels are left as they are.
        /// </summary>
        public void Restore(DocumentPanel item)
        {
            KeyValuePair<DocumentGroup, int> place;
            if (_closed.TryGetValue(item, out place))
            {
                _closed.Remove(item);
                place.Key.Items.Insert(Math.Min(place.Value, place.Key.Items.Count), item);
            }
        }

        /// <summary>
        /// Restores <paramref name="item"/> if it is closed and selects it in its group.
        /// </summary>
        public void Activate(DocumentPanel item)
        {
            Restore(item);
            item.IsSelected = true;
        }
    }

    /// <summary>
    /// Lays out its groups, the last one filling the rest of the room.
    /// </summary>
    public class LayoutGroup : DockPanel
    {
    }

    /// <summary>
    /// Panels shown as tabs.
    /// </summary>
    public class DocumentGroup : TabControl
    {
    }

    /// <summary>
    /// A dock panel: a tab with its <see cref="Caption"/> as header.
    /// </summary>
    public class DocumentPanel : TabItem
    {
        /// <summary>
        /// The panel's title.
        /// </summary>
        public object Caption
        {
            get
            {
                return Header;
            }
            set
            {
                Header = value;
            }
        }

        /// <summary>
        /// Whether the panel may be undocked into a window of its own; plain tabs never are.
        /// </summary>
        public bool AllowFloat { get; set; }
    }
}

namespace DevExpress.Xpf.Docking.Base
{
    /// <summary>
    /// Tells which panel was closed.
    /// </summary>
    public class DockItemClosedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes the arguments for the closed <paramref name="item"/>.
        /// </summary>
        public DockItemClosedEventArgs(DocumentPanel item)
        {
            Item = item;
        }

        /// <summary>
        /// The closed panel.
        /// </summary>
        public DocumentPanel Item { get; }
    }
}
