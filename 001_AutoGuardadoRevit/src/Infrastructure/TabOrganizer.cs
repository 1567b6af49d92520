/*
 * Reorders the children of a host docking pane through reflection so that tabs of the same
 * document sit next to each other. Tabs with no known document keep their positions.
 * `GroupedOrder` computes the target order and `OrganizePane` applies it with the pane's own
 * `MoveChild`, undoing the changes on failure and restoring the selected tab afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AutoGuardadoRevit.Infrastructure
{
    internal static class TabOrganizer
    {
        /// <summary>
        /// Items with id 0 keep their slots, and the known items fill the remaining slots grouped
        /// by id in order of first appearance. For ids 1,2,0,1 on A1,B1,X,A2 the result is
        /// A1,A2,X,B1.
        /// </summary>
        internal static List<T> GroupedOrder<T>(IList<T> items, Func<T, long> documentId)
        {
            var known = items.Where(x => documentId(x) != 0).GroupBy(documentId).SelectMany(g => g).ToList();
            int cursor = 0;
            return items.Select(x => documentId(x) == 0 ? x : known[cursor++]).ToList();
        }

        internal static int OrganizePane(object pane, Func<object, long> documentId)
        {
            var children = Member(pane, "Children") as IList;
            var move = pane?.GetType().GetMethod("MoveChild", new[] { typeof(int), typeof(int) });
            // Throws rather than returning 0, so callers can treat the pane as unsupported and
            // pause grouping.
            if (children == null || move == null) throw new NotSupportedException("Revit document pane does not expose MoveChild.");
            var before = children.Cast<object>().ToList();
            var after = GroupedOrder(before, documentId);
            // An unchanged order returns 0 without any moves or selection changes.
            if (before.SequenceEqual(after)) return 0;
            // The selected tab is captured before moving, because moves can change which child is
            // selected.
            var selected = before.FirstOrDefault(x => Member(x, "IsSelected") is bool selectedValue && selectedValue);
            int moved = 0;
            try
            {
                // Fills each position in turn with its target item, taken from wherever it
                // currently sits. `moved` counts the `MoveChild` calls made, not the items out of
                // place.
                for (int target = 0; target < after.Count; target++)
                {
                    int index = children.IndexOf(after[target]);
                    if (index == target) continue;
                    move.Invoke(pane, new object[] { index, target }); moved++;
                }
            }
            catch
            {
                // On failure it tries to put back the original order, ignores errors during the
                // rollback, and then rethrows the first exception.
                for (int target = 0; target < before.Count; target++)
                    try { int index = children.IndexOf(before[target]); if (index >= 0 && index != target) move.Invoke(pane, new object[] { index, target }); } catch { }
                throw;
            }
            finally
            {
                // Runs on both success and failure, reselecting the captured tab by its new index
                // and then by its own `IsSelected` flag.
                if (selected != null && !Equals(Member(pane, "SelectedContent"), selected)) Set(pane, "SelectedContentIndex", children.IndexOf(selected));
                if (selected != null && !(Member(selected, "IsSelected") is bool restored && restored)) Set(selected, "IsSelected", true);
            }
            return moved;
        }

        internal static object Member(object value, string name)
        {
            if (value == null) return null;
            // Looks up public and non-public instance properties first. A missing property or a
            // null value falls back to a field of the same name.
            var property = value.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(value, null);
            if (property != null) return property;
            var field = value.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(value);
        }

        private static void Set(object item, string name, object value)
        {
            var property = item?.GetType().GetProperty(name);
            // Only public writable properties are set. Otherwise the call does nothing, silently.
            if (property != null && property.CanWrite) property.SetValue(item, value, null);
        }
    }
}
