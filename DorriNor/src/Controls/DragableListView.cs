/*
 * A ListView that lets the user drag the selected file rows out as a move operation. A left-button
 * press records the start point, then hit-tests up the visual tree to find the row under the
 * cursor, which decides whether a drag may begin. If the clicked row was selected, the press also
 * takes a snapshot of the selection. Mouse moves then wait until the cursor has travelled past the
 * system drag threshold. The move re-adds the snapshot to the selection and packs the selected
 * items under the "DragFromFilesToTree" format before calling DoDragDrop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorriNor.ProjectList;

namespace DorriNor.Controls
{
    public class DragableListView : ListView
    {
        public bool PerformingDragOperation { get; set; } 
        public Point ListViewSragStartPosition { get; set; }
        public Point ListViewDragStartPoint { get; set; }
        public bool DragDropEnabledForFileMove { get; set; }

        /// <summary>
        /// Selection captured at mouse-down, which mouse-move merges back into SelectedItems; it is
        /// then rebuilt from the current selection and becomes the drag payload.
        /// </summary>
        public List<ProjectListFileItem> SelectedFilesDragItem = new List<ProjectListFileItem>(); 

		public DragableListView()
		{
			DragOver += DragOverList;
            PreviewMouseLeftButtonDown += List_PreviewMouseLeftButtonDown; 
		    MouseMove += List_MouseMove;
		}

        private void DragOverList(object sender, DragEventArgs e)
        {
            if (!PerformingDragOperation)
                return;

            // While this list is the drag source, tree-to-tree and file-to-tree payloads are
            // refused over the list itself, so files cannot be dropped back onto it.
            if (e.Data.GetDataPresent("DragFromTreeToTree") || e.Data.GetDataPresent("DragFromFilesToTree"))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        private void List_MouseMove(object sender, MouseEventArgs e)
        {
            if (PerformingDragOperation && e.LeftButton == MouseButtonState.Pressed)
            {
                // Passing null gives the position relative to the window root, the same reference
                // used for the start point at mouse-down.
                var currentPosition = e.GetPosition(null);
                var diff = ListViewDragStartPoint - currentPosition;

                const double marginFromListBottom = 200;

                // The drag is only started when the cursor is more than 200 units below the window
                // top; above that, movement is ignored even with the button held.
                if (currentPosition.Y > marginFromListBottom)
                {
                    // The drag begins once either axis exceeds its system threshold. For example,
                    // a start of (100,300) and a current position of (100,310) give a diff of
                    // (0,-10), so only the vertical distance needs to pass its minimum.
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                         Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        if (sender is ListView)
                        {
                            if (SelectedItems.Count == 0)
                            {
                                return;
                            }

                            // Rows that were selected at mouse-down but dropped from the selection
                            // since then are added back, so the whole group is dragged.
                            foreach (var item in SelectedFilesDragItem)
                            {
                                if (!SelectedItems.Contains(item))
                                {
                                    SelectedItems.Add(item);
                                }
                            }

                            SelectedFilesDragItem.Clear();
                            SelectedFilesDragItem.AddRange(SelectedItems.Cast<ProjectListFileItem>());
                            // The array is sized to the full count, and null entries are skipped
                            // without shrinking it. Three items with one null therefore give [a,
                            // b, null].
                            var currentFilesDragItemList = new ProjectListFileItem[SelectedFilesDragItem.Count];
                            var index = 0;
                            foreach (var currentFile in SelectedFilesDragItem)
                            {
                                if (currentFile != null)
                                {
                                    currentFilesDragItemList[index] = currentFile;
                                    index++;
                                }
                            }

                            var dragData = new DataObject("DragFromFilesToTree", currentFilesDragItemList);
                            // DoDragDrop does not return until the drop finishes or is cancelled.
                            DragDrop.DoDragDrop(this, dragData, DragDropEffects.Move);
                        }
                    }
                }
            }
        }

        private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DragDropEnabledForFileMove)
            {
                ListViewSragStartPosition = e.GetPosition(null);
                ListViewDragStartPoint = e.GetPosition(null);

                // The hit test returns the innermost visual, such as a TextBlock inside a cell, so
                // the loop walks its parents. Clicking empty space or a header finds no
                // ListViewItem and leaves the drag disabled.
                var visual = VisualTreeHelper.HitTest(this, Mouse.GetPosition(this)).VisualHit;
                while (visual != null && !(visual is ListViewItem))
                {
                    visual = VisualTreeHelper.GetParent(visual);
                }

                PerformingDragOperation = visual != null;

                if (PerformingDragOperation)
                {
                    SelectedFilesDragItem.Clear();
                    // A press on an unselected row leaves the snapshot empty, so only that row's
                    // own selection is dragged.
                    if (((ListViewItem)visual).IsSelected)
                    {
                        SelectedFilesDragItem.AddRange(SelectedItems.Cast<ProjectListFileItem>());
                    }
                }
            }
            else
            {
                // With file-move dragging turned off, clearing the flag makes both MouseMove and
                // DragOver do nothing.
                PerformingDragOperation = false;
            }
        }
    }
}
