/*
 * Lists photos and lets the user act on them. A double-click or the open menu item launches the
 * photo's URL, and the Delete key or the remove menu item drops it from the list. A further menu
 * item copies a small-image link to the clipboard. Before the context menu opens, its info item is
 * shown with the photo's tooltip or hidden. Handler failures are logged through Log.
 */
namespace TELDAFEN.FlickrViews.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Diagnostics;

    using TELDAFEN.FlickrManager.DataTypes;
    using TELDAFEN.Infrastructure;

    public partial class ImageListView : UserControl
    {
        /// <summary>
        /// Assigned by the host through Log; Add and every catch block use it without a null check,
        /// so it must be set before items are added or menus used.
        /// </summary>
        private Logger m_logger;

        public ImageListView()
        {
            InitializeComponent();
        }


        public Logger Log
        {
            get { return m_logger; }
            set { m_logger = value; }
        }

        /// <summary>
        /// Contains compares with Equals, so an item already present is logged at INFO and skipped
        /// instead of appearing twice when a photo is reported again.
        /// </summary>
        public void Add(object item)
        {            
            if(listView.Items.Contains(item))
            {
                Log.Write("Item already in the list " + item.ToString(), Logger.LogLevel.INFO);
                return;
            }
            listView.Items.Add(item);
        }

        protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // If the row's content is not a PhotoItem, null reaches OpenPhoto, where the resulting
            // exception is caught and logged.
            OpenPhoto((sender as ListViewItem).Content as PhotoItem);
        }

        private void menuOpenPhoto_Click(object sender, RoutedEventArgs e)
        {
            OpenPhoto(listView.SelectedItem as PhotoItem);
        }

        private void menuRemovePhoto_Click(object sender, RoutedEventArgs e)
        {
            RemovePhoto(listView.SelectedItem as PhotoItem);
        }

        private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                FrameworkElement fe;
                // When the event source is not a Border, the element that holds the menu is taken
                // to be two Parent steps up. A different layout makes a cast yield null, and the
                // exception is caught and logged below.
                if (e.Source is Border)
                {
                    fe = e.Source as FrameworkElement;
                }
                else
                {
                    fe = ((e.Source as FrameworkElement).Parent as
                                        FrameworkElement).Parent as FrameworkElement;
                }
                ContextMenu contextMenu = fe.ContextMenu;

                foreach (MenuItem child in contextMenu.Items)
                {
                    switch (child.Name)
                    {
                        case "menuInfo":
                            UpdateMenuInfo(child);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("ContextMenu_ContextMenuOpening FAILED:" + ex.Message, Logger.LogLevel.ERROR);
            }
        }

        protected void HandleRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        protected void HandleKeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                // Removes the row that received the key, which is not necessarily the selected
                // row.
                if (e.Key == Key.Delete)
                {
                    PhotoItem item = (sender as ListViewItem).Content as PhotoItem;
                    RemovePhoto(item);
                }
            }
            catch (Exception ex)
            {
                Log.Write("HandleKeyUp FAILED:" + ex.Message, Logger.LogLevel.ERROR);
            }
        }

        private void RemovePhoto(PhotoItem item)
        {
            this.listView.Items.Remove(item);
        }

        private void OpenPhoto(PhotoItem item)
        {
            try
            {
                Process.Start(item.URL);
            }
            catch (Exception ex)
            {
                Log.Write("OpenPhoto FAILED:" + ex.Message, Logger.LogLevel.ERROR);
            }
        }

        /// <summary>
        /// Shown only when a photo is selected, has a target group and has a non-empty tooltip.
        /// Hidden, unlike Collapsed, keeps the item's space in the menu.
        /// </summary>
        private void UpdateMenuInfo(MenuItem item)
        {
            PhotoItem selection = this.listView.SelectedItem as PhotoItem;
            if(null != selection && selection.GroupShouldBelong != null && !string.IsNullOrEmpty(selection.ToolTip))
            {
                item.Visibility = Visibility.Visible;
                item.Header = selection.ToolTip;
            }
            else
            {
                item.Visibility = Visibility.Hidden;
            }
        }

        private void menuSmallLink_Click(object sender, RoutedEventArgs e)
        {
            var photo = this.listView.SelectedItem as PhotoItem;
            // Passing true to SetDataObject keeps the link on the clipboard after the application
            // exits.
            Clipboard.SetDataObject(photo.GetSmallLink(), true);
        }       
    }
}
