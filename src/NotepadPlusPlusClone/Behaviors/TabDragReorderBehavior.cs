/*
 * Lets the user reorder a TabControl's tabs by dragging them, and move a tab to another TabControl
 * by dragging it out of bounds. A press records the tab under the pointer; once movement passes
 * the system drag distance the control captures the mouse, and each move reorders the dragged
 * document in the collection the window's MainViewModel returns for it. Leaving the control's
 * bounds starts an OLE drag that carries the DocumentViewModel, and the receiving control's Drop
 * handler hands it to the view model's move command.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using NotepadPlusPlusClone.ViewModels;
using Microsoft.Xaml.Behaviors;

namespace NotepadPlusPlusClone.Behaviors;

public class TabDragReorderBehavior : Behavior<TabControl>
{
    /// <summary>
    /// The drag source and the DragOver and Drop handlers must share this format string for a drop
    /// to be recognised.
    /// </summary>
    public const string TAB_DRAG_FORMAT = "NotepadClone_TabDrag";

    /// <summary>
    /// Set on every press over a tab, even before the drag distance is crossed; null means no drag
    /// is pending.
    /// </summary>
    private TabItem? _draggedTab;
    private Point _dragStart;
    /// <summary>
    /// True only once the drag distance is crossed and the mouse is captured.
    /// </summary>
    private bool _isDragging;

    protected override void OnAttached()
    {
        AssociatedObject.PreviewMouseLeftButtonDown += OnMouseDown;
        AssociatedObject.PreviewMouseMove += OnMouseMove;
        AssociatedObject.PreviewMouseLeftButtonUp += OnMouseUp;
        AssociatedObject.LostMouseCapture += OnLostMouseCapture;

        // Allow drops from other panes
        AssociatedObject.AllowDrop = true;
        AssociatedObject.DragOver += OnDragOver;
        AssociatedObject.Drop += OnDrop;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.PreviewMouseLeftButtonDown -= OnMouseDown;
        AssociatedObject.PreviewMouseMove -= OnMouseMove;
        AssociatedObject.PreviewMouseLeftButtonUp -= OnMouseUp;
        AssociatedObject.LostMouseCapture -= OnLostMouseCapture;
        AssociatedObject.DragOver -= OnDragOver;
        AssociatedObject.Drop -= OnDrop;
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press outside any TabItem leaves this null, so later moves do nothing.
        _draggedTab = FindTabItem(e.OriginalSource as DependencyObject);
        if (_draggedTab is not null)
        {
            _dragStart = e.GetPosition(AssociatedObject);
        }
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedTab is null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var currentPosition = e.GetPosition(AssociatedObject);

        if (!_isDragging)
        {
            // The move is ignored only while it is under the minimum distance on both axes; e.g.
            // with a 4-pixel limit, a move of (3, 2) returns.
            if (Math.Abs(currentPosition.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(currentPosition.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            _isDragging = true;
            // Capture keeps moves arriving after the pointer leaves the control, which the bounds
            // check below relies on.
            AssociatedObject.CaptureMouse();
        }

        // Check if we are being dragged outside the TabControl bounds
        if (currentPosition.X < 0 || currentPosition.Y < 0 ||
            currentPosition.X > AssociatedObject.ActualWidth ||
            currentPosition.Y > AssociatedObject.ActualHeight)
        {
            // Dragging outside this pane — initiate cross-pane drag
            StartCrossPaneDrag();
            return;
        }

        // Hit test for tab under mouse
        var source = AssociatedObject.InputHitTest(currentPosition) as DependencyObject;
        // Moving over the dragged tab itself or over a non-tab area leaves the order unchanged.
        var targetTab = FindTabItem(source);

        if (targetTab is not null && targetTab != _draggedTab)
        {
            var mainViewModel = Window.GetWindow(AssociatedObject)?.DataContext as MainViewModel;
            if (mainViewModel is not null)
            {
                var draggedDoc = _draggedTab.DataContext as DocumentViewModel;
                var targetDoc = targetTab.DataContext as DocumentViewModel;

                if (draggedDoc != null && targetDoc != null)
                {
                    var collection = mainViewModel.GetCollectionForDocument(draggedDoc);
                    if (collection is not null)
                    {
                        var oldIndex = collection.IndexOf(draggedDoc);
                        var newIndex = collection.IndexOf(targetDoc);

                        if (oldIndex >= 0 && newIndex >= 0 && oldIndex != newIndex)
                        {
                            // ObservableCollection.Move on [A, B, C] from 0 to 2 gives [B, C, A],
                            // so the dragged tab ends up under the pointer.
                            collection.Move(oldIndex, newIndex);
                        }
                    }
                }
            }
        }
    }

    private void StartCrossPaneDrag()
    {
        if (_draggedTab is null) return;

        var document = _draggedTab.DataContext as DocumentViewModel;

        // Release our capture and reset drag state so the window can capture it
        var tab = _draggedTab;
        // State is cleared before capture is released, so OnLostMouseCapture finds nothing to
        // reset.
        _draggedTab = null;
        _isDragging = false;
        AssociatedObject.ReleaseMouseCapture();

        if (document != null)
        {
            // Create drag data and initiate OLE drag-drop to another TabControl
            var data = new DataObject();
            data.SetData(TAB_DRAG_FORMAT, document);
            // DoDragDrop blocks until the drop completes or is cancelled.
            DragDrop.DoDragDrop(tab, data, DragDropEffects.Move);
        }
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDragging)
        {
            // Capture is held only after the drag distance was crossed, so it is released only
            // then.
            AssociatedObject.ReleaseMouseCapture();
        }

        _draggedTab = null;
        _isDragging = false;
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        // Guard against accidental mouse capture release causing permanent freeze
        if (_isDragging)
        {
            // Otherwise later moves without a new press would carry on the drag.
            _draggedTab = null;
            _isDragging = false;
        }
    }

    /// <summary>
    /// Other drag data is left unhandled and keeps its default effects.
    /// </summary>
    private static void OnDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(TAB_DRAG_FORMAT))
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(TAB_DRAG_FORMAT)) return;

        var document = e.Data.GetData(TAB_DRAG_FORMAT) as DocumentViewModel;
        var mainViewModel = Window.GetWindow(AssociatedObject)?.DataContext as MainViewModel;
        if (document is null || mainViewModel is null) return;

        // Move the document to this pane's collection
        var targetCollection = AssociatedObject.ItemsSource as System.Collections.ObjectModel.ObservableCollection<DocumentViewModel>;
        // Dropping onto the pane that already holds the document does nothing.
        if (targetCollection is not null && !targetCollection.Contains(document))
        {
            mainViewModel.MoveToOtherViewCommand.Execute(document);
        }

        // Marked handled even when nothing moved, so the drop goes no further.
        e.Handled = true;
    }

    private static TabItem? FindTabItem(DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is TabItem tab)
                return tab;
            // Climbs from the hit element to its nearest TabItem ancestor, or returns null at the
            // root.
            element = VisualTreeHelper.GetParent(element);
        }
        return null;
    }
}
