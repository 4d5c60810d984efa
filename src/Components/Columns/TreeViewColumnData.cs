/*
 * Builds a tree of selectable report columns from property metadata and keeps it in step with one
 * shared Target. The constructor recurses through nested PropertyMeta, and leaves whose full
 * dotted path appears in the target's ColumnNames start out checked with their saved display name.
 * Checking or unchecking a node cascades to its children, and leaves add or remove their path in
 * ColumnNames. Sort state is read from and written to the target's Orderings by path, and the icon
 * properties pick SVG markup from the expand and sort state.
 */
using Velranex.Core.Shared.General;
using Velranex.Reporting.Models.Common;
using Velranex.Reporting.Models.Query;
using Velranex.Reporting.Shared;
using Microsoft.AspNetCore.Components;

namespace Velranex.Reporting.Views.Components.Columns
{
    internal class TreeViewColumnData
    {
        /// <summary>
        /// Shared by every node of one tree; ColumnNames and Orderings on it hold the persisted
        /// selection and sort state.
        /// </summary>
        private readonly Target target;

        public HashSet<TreeViewColumnData> Children { get; set; } = new();

        /// <summary>
        /// The path joins ancestor names with dots, so a parent "Customer" and a child "Name" give
        /// "Customer.Name".
        /// </summary>
        public TreeViewColumnData(Target target, TreeViewColumnData parent, PropertyMeta propertyMeta, string propertyName)
        {
            this.target = target;
            Parent = parent;
            PropertyName = propertyName;
            ColumnDisplayName = propertyMeta.DisplayName;
            PropertyPath = parent == null ? propertyName : parent.PropertyPath + "." + propertyName;

            // A LocalizedString is kept as a leaf even when its metadata lists sub-properties.
            if (propertyMeta.Properties.Count > 0 && propertyMeta.TypeName != "LocalizedString")
            {
                foreach (KeyValuePair<string, PropertyMeta> complexSub in propertyMeta.Properties)
                {
                    // Sub-properties that can't be queried are kept only when they have nested
                    // properties of their own.
                    if (complexSub.Value.CanBeQueried || complexSub.Value.Properties.Count != 0)
                    {
                        Children.Add(new TreeViewColumnData(target, this, complexSub.Value, complexSub.Key));
                    }
                }

                // A saved child sets this node's state before its later siblings exist, so the
                // state is taken again from all children once they are built.
                IsChecked = HasChild && Children.All(c => c.IsChecked);
            }

            // Only leaves are matched against ColumnNames; a parent's state comes from its
            // children.
            if (!HasChild)
            {
                if (this.target.ColumnNames.ContainsKey(PropertyPath))
                {
                    // The key already exists here, so SetChecked does not add an entry, and the
                    // saved name is read afterwards.
                    SetChecked(true);
                    LocalizedString tempDisplayName = this.target.ColumnNames[PropertyPath];
                    if (tempDisplayName != null)
                    {
                        ColumnDisplayName = tempDisplayName;
                    }
                }
            }
        }

        public TreeViewColumnData Parent { get; }

        public LocalizedString ColumnDisplayName { get; set; }

        public string PropertyPath { get; }

        public Velranex.Core.Models.Technical.Query.OrderDirection? OrderDirection
        {
            get
            {
                if (target.Orderings == null)
                {
                    return null;
                }

                // Orderings are matched on the full PropertyPath, so leaves of the same name under
                // different parents keep their own ordering.
                Ordering ordering = target.Orderings.FirstOrDefault(o => o.PropertyName == PropertyPath);
                return ordering?.Direction;
            }

            // Setting a value adds an ordering or changes the existing one in place, which keeps
            // its cardinality; setting null removes it.
            set
            {
                target.Orderings ??= new List<Ordering>();
                Ordering ordering = target.Orderings.FirstOrDefault(o => o.PropertyName == PropertyPath);

                if (ordering == null)
                {
                    if (value != null)
                    {
                        // A new ordering sorts after every existing one: with cardinalities 1 and
                        // 3 it gets 4, and with none it gets 1. Removal does not renumber the
                        // rest.
                        int cardinality = target.Orderings.Count == 0 ? 1 : target.Orderings.Max(o => o.Cardinality) + 1;
                        target.Orderings.Add(new Ordering
                        {
                            Direction = value.Value,
                            PropertyName = PropertyPath,
                            Cardinality = cardinality
                        });
                    }
                }
                else if (value == null)
                {
                    target.Orderings.Remove(ordering);
                }
                else
                {
                    ordering.Direction = value.Value;
                }
            }
        }

        /// <summary>
        /// Returns one shape for no ordering, one for any direction other than Ascending, and one
        /// for Ascending.
        /// </summary>
        public string OrderButtonIcon
        {
            get
            {
                if (OrderDirection == null)
                {
                    return
                        @"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M9 3L5 6.99h3V14h2V6.99h3L9 3zm7 14.01V10h-2v7.01h-3L15 21l4-3.99h-3z""/>";
                }

                if (OrderDirection.Value != Velranex.Core.Models.Technical.Query.OrderDirection.Ascending)
                {
                    return
                        @"<path d=""M0 0h24v24H0V0z"" fill=""none""/><path d=""M20 12l-1.41-1.41L13 16.17V4h-2v12.17l-5.58-5.59L4 12l8 8 8-8z""/>";
                }

                return
                    @"<path d=""M0 0h24v24H0V0z"" fill=""none""/><path d=""M4 12l1.41 1.41L11 7.83V20h2V7.83l5.58 5.59L20 12l-8-8-8 8z""/>";
            }
        }

        /// <summary>
        /// Parent nodes get one of two shapes depending on IsExpanded, and leaves get a third.
        /// </summary>
        public string Icon
        {
            get
            {
                if (HasChild)
                {
                    if (!IsExpanded)
                    {
                        return
                            @"<path d=""M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z""/>";
                    }
                    else
                    {
                        return
                            @"<path d=""M19,20H4C2.89,20 2,19.1 2,18V6C2,4.89 2.89,4 4,4H10L12,6H19A2,2 0 0,1 21,8H21L4,8V18L6.14,10H23.21L20.93,18.5C20.7,19.37 19.92,20 19,20Z""/>";
                    }
                }
                else
                {
                    return
                        @"<rect fill=""none"" height=""24"" width=""24""/><g><path d=""M14.67,5v14H9.33V5H14.67z M15.67,19H21V5h-5.33V19z M8.33,19V5H3v14H8.33z""/></g>";
                }
            }
        }

        public string PropertyName { get; }

        public bool IsChecked { get; set; }

        public bool IsExpanded { get; set; }

        public bool DisplayNameUnderEditing { get; set; }

        /// <summary>
        /// The new name is always kept on the node, but it is written to ColumnNames only when the
        /// path is already selected. An unchecked leaf stores it later through SetChecked.
        /// </summary>
        public void DisplayNameChanged(LocalizedString displayName)
        {
            ColumnDisplayName = displayName;
            if (target.ColumnNames.ContainsKey(PropertyPath))
            {
                target.ColumnNames[PropertyPath] = displayName;
            }
        }

        /// <summary>
        /// Cycles null, then Ascending, then Descending, then back to null. Any other direction is
        /// left unchanged.
        /// </summary>
        public void OrderDirectionChanged()
        {
            if (OrderDirection == null)
            {
                OrderDirection = Velranex.Core.Models.Technical.Query.OrderDirection.Ascending;
            }
            else if (OrderDirection.HasValue && OrderDirection.Value == Velranex.Core.Models.Technical.Query.OrderDirection.Ascending)
            {
                OrderDirection = Velranex.Core.Models.Technical.Query.OrderDirection.Descending;
            }
            else if (OrderDirection != null && OrderDirection.Value == Velranex.Core.Models.Technical.Query.OrderDirection.Descending)
            {
                OrderDirection = null;
            }

        }

        /// <summary>
        /// Looks only at direct children: with 2 of 3 checked it returns true, and with 0 or 3 it
        /// returns false.
        /// </summary>
        public bool HasPartialChildSelection()
        {
            if (!HasChild)
            {
                return false;
            }

            int checkedChildren = Children.Count(ti => ti.IsChecked);

            return checkedChildren > 0 && checkedChildren < Children.Count;
        }

        /// <summary>
        /// Recurses down to every leaf, so only leaves change ColumnNames. Existing entries are
        /// kept rather than overwritten.
        /// </summary>
        public void SetChecked(bool value)
        {
            IsChecked = value;

            if (HasChild)
            {
                foreach (TreeViewColumnData child in Children)
                {
                    child.SetChecked(value);
                }
            }
            else
            {
                if (IsChecked && !target.ColumnNames.ContainsKey(PropertyPath))
                {
                    target.ColumnNames.Add(PropertyPath, ColumnDisplayName);
                }
                else if (!IsChecked && target.ColumnNames.ContainsKey(PropertyPath))
                {
                    target.ColumnNames.Remove(PropertyPath);
                }
            }

            // Only the direct parent's flag is recomputed, and it is assigned directly rather than
            // through SetChecked.
            if (Parent != null)
            {
                Parent.IsChecked = Parent.Children.All(i => i.IsChecked);
            }

            // Unchecking drops this node's ordering; during a cascade each descendant drops its
            // own as well.
            if (!IsChecked)
                OrderDirection = null;
        }

        public bool HasChild => Children.Count > 0;

        /// <summary>
        /// Yields the leaves under this node depth-first, or the node itself when it is a leaf.
        /// Sibling order follows the HashSet's enumeration.
        /// </summary>
        public IEnumerable<TreeViewColumnData> GetAllSelectableDescenants()
        {
            if (!HasChild)
            {
                yield return this;
            }
            else
            {
                foreach (TreeViewColumnData d in Children)
                {
                    foreach (TreeViewColumnData k in d.GetAllSelectableDescenants())
                    {
                        yield return k;
                    }
                }
            }
        }
    }
}
