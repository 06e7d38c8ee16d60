/*
 * Loads downloadable items from JSON and sorts them into Available and Downloaded tabs, grouped by
 * section. It keeps the selection totals and free disk space bound to the view. LoadItems must run
 * first: it sets Main and Items, calls InitializeComponent, wires each item's StateChanged to
 * Item_StateChanged, builds the section containers and refreshes. Each state change links main and
 * add-on selection, then RefreshItems re-filters every container view, shows or hides section
 * headers and whole tabs, and raises change notices. StartDownloads compares free space with the
 * checked size before starting each checked item's download, and errors are logged and shown
 * through Main.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using MeltaVex.Helpers;
using MeltaVex.Properties;
using Newtonsoft.Json;

namespace MeltaVex 
{
    public partial class DownloadItemTab : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by LoadItems; until then SpaceAvailable and AvailableSpace report nothing, and every
        /// catch block here reports errors through it.
        /// </summary>
        public MainWindow Main { get; set; }
        /// <summary>
        /// Filled once by LoadItems with at most one item per Abbreviation; every container view
        /// filters this list by section and tab name.
        /// </summary>
        public List<DownloadItemControl> Items { get; set; }
        /// <summary>
        /// One container per Section value, in enum order, built by InitTabItems;
        /// DownloadedItemContainers below is built the same way for the other tab.
        /// </summary>
        public List<ItemContainer> AvailableItemContainers { get; set; }
        public List<ItemContainer> DownloadedItemContainers { get; set; }

        /// <summary>
        /// True while any item is in one of the busy states listed below; other states such as
        /// Available or Installed count as idle, and a null or empty Items gives false.
        /// </summary>
        public bool ItemsActive
        {
            get
            {
                if (Items != null && Items.Count > 0)
                {
                    return Items.Any(i => i.DownloadItemState == DownloadItemState.Downloading ||
                                      i.DownloadItemState == DownloadItemState.Installing ||
                                      i.DownloadItemState == DownloadItemState.InstallingExe ||
                                      i.DownloadItemState == DownloadItemState.Redownloading || 
                                      i.DownloadItemState == DownloadItemState.UpdateDownloading ||
                                      i.DownloadItemState == DownloadItemState.UpdateInstalling ||
                                      i.DownloadItemState == DownloadItemState.UpdateInstallingExe ||
                                      i.DownloadItemState == DownloadItemState.RepairDownloading ||
                                      i.DownloadItemState == DownloadItemState.RepairInstalling ||
                                      i.DownloadItemState == DownloadItemState.Uninstalling);
                }

                return false;
            }
        }

        public DownloadItemTab()
        {
            // Bindings in the XAML resolve against this control, so the computed properties below
            // must be raised explicitly. InitializeComponent is not called here; LoadItems calls
            // it.
            DataContext = this;
        }

        #region Space Items

        /// <summary>
        /// Free bytes on the drive named by the first character of StringHelper.SaveLocation, so a
        /// save location beginning with C queries drive C; zero until Main is set.
        /// </summary>
        long SpaceAvailable
        {
            get
            {
                if (Main != null)
                {
                    DriveInfo target = new DriveInfo(StringHelper.SaveLocation.ToCharArray()[0].ToString());
                    return target.AvailableFreeSpace;
                }
                return 0;
            }

        }

        /// <summary>
        /// Decimal units: 2,500,000,000 free bytes gives 2500 MB, which is over 1000 and becomes
        /// "2.50 GB"; 750,000,000 bytes stays "750.00 MB". Null until Main is set.
        /// </summary>
        public string AvailableSpace
        {
            get
            {
                if (Main != null)
                {
                    DriveInfo target = new DriveInfo(StringHelper.SaveLocation.ToCharArray()[0].ToString());

                    string weight = " MB";
                    double val = Convert.ToDouble(target.AvailableFreeSpace);
                    val = Math.Round(val / 1000000, 2);
                    if (val > 1000)
                    {
                        val = Math.Round(val / 1000, 2);
                        weight = " GB";
                    }

                    return $"{val:0.00}" + weight;
                }
                return null;
            }
        }

        /// <summary>
        /// Count of checked items, re-counted on every read; zero when Items is null.
        /// </summary>
        int totalSelected
        {
            get
            {
                if (Items != null)
                {
                    return Items.Where(i => i.IsChecked).ToList().Count;
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns null rather than "0" when nothing is checked, so the bound text shows nothing.
        /// </summary>
        public string TotalSelected
        {
            get
            {
                if(totalSelected <= 0)
                {
                    return null;
                }
                return totalSelected.ToString();
            }
            
        }

        /// <summary>
        /// Sum of TotalSize over checked items; StartDownloads compares it with SpaceAvailable.
        /// </summary>
        public long TotalSizeSelected
        {
            get
            {
                if(Items != null && totalSelected > 0)
                {
                    return Items.Where(i => i.IsChecked).Sum(i => i.TotalSize);
                }
                return 0;
            }
        }

        /// <summary>
        /// Same conversion as AvailableSpace, for example 1,234,567 bytes gives "1.23 MB"; an empty
        /// string when nothing is checked.
        /// </summary>
        public string TotalSelectedSize
        {
            get
            {
                if (Items != null && totalSelected > 0)
                {

                    string weight = " MB";
                    double val = Items.Where(i => i.IsChecked).Sum(i => i.TotalSize);
                    val = Math.Round(val / 1000000, 2);
                    if (val > 1000)
                    {
                        val = Math.Round(val / 1000, 2);
                        weight = " GB";
                    }

                    return $"{val:0.00}"+ weight;
                }
                return "";
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Handles StateChanged from every item, keeping the main item and the add-ons that require
        /// it consistent before refreshing the view.
        /// </summary>
        void Item_StateChanged(object sender, EventArgs e)
        {
            try
            {
                DownloadItemControl item = sender as DownloadItemControl;
                // Checking an add-on that requires the main item also checks the main item if it
                // is still Available and unchecked. Unchecking the add-on never unchecks main,
                // since the assignment only runs while main is already unchecked.
                if (item != null && item.RequiresMain)
                {
                    var main = Items.Where(i => i.IsMain).FirstOrDefault();
                    if (main != null)
                    {
                        if(main.DownloadItemState == DownloadItemState.Available)
                        {
                            if(!main.IsChecked)
                            {
                                main.IsChecked = item.IsChecked;
                            }
                        }
                    }
                }

                // Unchecking the main item unchecks every Available item that requires it, so no
                // add-on stays selected without it.
                if (item != null && item.IsMain)
                {
                    if (!item.IsChecked)
                    {
                        var itemsRequireMain = Items.Where(i => i.RequiresMain && i.DownloadItemState == DownloadItemState.Available).ToList();
                        itemsRequireMain.ForEach(i =>
                        {
                            i.IsChecked = item.IsChecked;
                        });
                    }
                }

                // Runs on every change of the main item, so IsMainInstalled on all items becomes
                // false again as soon as main leaves Installed.
                if (item != null && item.IsMain)
                {
                    Items.ForEach(i =>
                    {
                        i.IsMainInstalled = item.DownloadItemState == DownloadItemState.Installed;
                    });
                }

                // Totals, headers and tab visibility all depend on item state, so they are
                // recomputed after each change.
                RefreshItems();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, Main);
                Main.ErrorWindow.ShowError("");
            }
        }

        /// <summary>
        /// Expects items to be a JSON array of DownloadItemControl; main is stored before anything
        /// else so the error handler can use it.
        /// </summary>
        public void LoadItems(string items, MainWindow main)
        {
            try
            {
                Main = main;
                Items = new List<DownloadItemControl>();

                var itemsDeserialized = JsonConvert.DeserializeObject<List<DownloadItemControl>>(items);
                
                // Unavailable entries are dropped before de-duplication, so an unavailable first
                // copy cannot hide a later available one.
                itemsDeserialized.RemoveAll(i => !i.IsAvailable);

                foreach (var item in itemsDeserialized)
                {
                    // Duplicates by Abbreviation keep the first occurrence.
                    if (!Items.Any(a => a.Abbreviation == item.Abbreviation))
                    {
                        Items.Add(item);
                    }
                }
                
                // The named elements used later (availItems, downloadItems, the tabs) exist only
                // after this call, so it must precede InitTabItems and RefreshItems.
                InitializeComponent();

                Items.ForEach(i =>
                {
                    // Main items are pre-checked before the handler is attached, so this initial
                    // check does not run the add-on linking in Item_StateChanged.
                    if (i.IsMain)
                    {
                        i.IsChecked = true;
                    }
                    i.StateChanged += Item_StateChanged;
                    // Each item gets the same MainWindow reference.
                    i.Main = main;
                });

                // Both lists must exist before RefreshItems, which iterates them.
                AvailableItemContainers = new List<ItemContainer>();
                DownloadedItemContainers = new List<ItemContainer>();
                InitTabItems();

                NotifyPropertyChanged("AvailableSpace");

                RefreshItems();
            }

            catch (Exception ex)
            {
                LogHelper.LogError(ex, Main);
                Main.ErrorWindow.ShowError("");
            }
        }

        /// <summary>
        /// When the checked size exceeds free space, a message is shown and nothing starts;
        /// otherwise Download(true) runs on each checked item. For example, 3 GB checked with 2 GB
        /// free shows the message; with nothing checked both sides are zero and the list is empty.
        /// </summary>
        public void StartDownloads()
        {
            try
            {
            if (SpaceAvailable < TotalSizeSelected)
            {
                Main.ShowMessage(Properties.Resources.NotEnoughSpaceMessage, Properties.Resources.DownloadErrorText, "OK", "Cancel");
            }
            else
            {
                List<DownloadItemControl> downloadItems = Items.Where(i => i.IsChecked).ToList();
                downloadItems.ForEach(i =>
                {
                    i.Download(true);
                });
            }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, Main);
                Main.ErrorWindow.ShowError("");
            }
            
        }

        private void InitTabItems()
        {
            try
            {
                // One container per Section value, holding items of that section whose TabName
                // equals the Available tab resource text.
                foreach (Section section in Enum.GetValues(typeof(Section)))
                {
                    // The source is a deferred LINQ query, so each Refresh re-runs the filter and
                    // an item whose TabName changes moves between tabs.
                    CollectionView collection = (CollectionView)CollectionViewSource.GetDefaultView(Items.Where(i => i.Section == (int)section && i.TabName == Properties.Resources.AvailableTab));
                    ItemContainer itemContainer = new ItemContainer
                    {
                        CollectionView = collection,
                        Header = GetTabName(section)
                    };
                    AvailableItemContainers.Add(itemContainer);
                }

                foreach (var itemContainer in AvailableItemContainers)
                {
                    // Each section gets its own ItemsControl with a WrapPanel, so its items flow
                    // across rows.
                    ItemsControl control = new ItemsControl { ItemsSource = itemContainer.CollectionView };
                    ItemsPanelTemplate itemProductsTemplate = new ItemsPanelTemplate();
                    itemProductsTemplate.VisualTree = new FrameworkElementFactory(typeof(WrapPanel));
                    control.ItemsPanel = itemProductsTemplate;

                    // Headers start collapsed; RefreshItems shows one only when its section has
                    // items.
                    TextBlock textBlock = new TextBlock()
                    {
                        Text = itemContainer.Header,
                        Margin = new Thickness(10, 5, 5, 0),
                        Visibility = Visibility.Collapsed
                    };

                    itemContainer.TextBlock = textBlock;

                    // A resource reference, so the DefaultTextBlock style is looked up through the
                    // resource tree.
                    textBlock.SetResourceReference(StyleProperty, "DefaultTextBlock");

                    // Per section, the header, a line break, the items and another line break are
                    // appended in enum order.
                    availItems.Children.Add(textBlock);
                    availItems.Children.Add(new NewLine());
                    availItems.Children.Add(control);
                    availItems.Children.Add(new NewLine());
                }

                foreach (Section section in Enum.GetValues(typeof(Section)))
                {
                    // Same filter for the Downloaded tab's resource text.
                    CollectionView collection = (CollectionView)CollectionViewSource.GetDefaultView(Items.Where(i => i.Section == (int)section && i.TabName == Properties.Resources.DownloadedTab));
                    ItemContainer itemContainer = new ItemContainer
                    {
                        CollectionView = collection,
                        Header = GetTabName(section)
                    };

                    DownloadedItemContainers.Add(itemContainer);
                }

                foreach (var itemContainer in DownloadedItemContainers)
                {
                    ItemsControl control = new ItemsControl { ItemsSource = itemContainer.CollectionView };
                    ItemsPanelTemplate itemProductsTemplate = new ItemsPanelTemplate();
                    itemProductsTemplate.VisualTree = new FrameworkElementFactory(typeof(WrapPanel));
                    control.ItemsPanel = itemProductsTemplate;

                    // Unlike the Available headers, these start visible until the first refresh.
                    TextBlock textBlock = new TextBlock()
                    {
                        Text = itemContainer.Header,
                        Margin = new Thickness(10, 5, 5, 0),
                    };

                    itemContainer.TextBlock = textBlock;

                    textBlock.SetResourceReference(StyleProperty, "DefaultTextBlock");

                    downloadItems.Children.Add(textBlock);
                    downloadItems.Children.Add(new NewLine());
                    downloadItems.Children.Add(control);
                    downloadItems.Children.Add(new NewLine());
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, Main);
                Main.ErrorWindow.ShowError("");
            }
            
        }

        /// <summary>
        /// May be called from any thread; off the UI thread it re-invokes itself synchronously on
        /// the application dispatcher.
        /// </summary>
        public void RefreshItems()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        RefreshItems();
                    });
                }
                else
                {
                    NotifyPropertyChanged("AvailableSpace");
                    NotifyPropertyChanged("TotalSelectedSize");
                    NotifyPropertyChanged("TotalSelected");

                    AvailableItemContainers.ForEach(i =>
                    {
                        // Refresh re-evaluates the filter before Count is read, so visibility
                        // reflects the current item states.
                        i.CollectionView.Refresh();
                        if (i.CollectionView.Count > 0)
                        {
                            i.TextBlock.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            i.TextBlock.Visibility = Visibility.Collapsed;
                        }
                    });

                    // The Downloaded tab is selected first, so a collapsed tab is never left
                    // selected. The Available tab is shown again once any section has items,
                    // for example after an uninstall.
                    if (AvailableItemContainers.All(i => i.CollectionView.Count == 0))
                    {
                        if (availableTab.IsSelected)
                        {
                            downloadTab.IsSelected = true;
                        }
                        availableTab.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        availableTab.Visibility = Visibility.Visible;
                    }

                    DownloadedItemContainers.ForEach(i =>
                    {
                        i.CollectionView.Refresh();
                        if (i.CollectionView.Count > 0)
                        {
                            i.TextBlock.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            i.TextBlock.Visibility = Visibility.Collapsed;
                        }
                    });

                    // Like the Available tab, this one is shown again whenever any section has
                    // items.
                    if (DownloadedItemContainers.All(i => i.CollectionView.Count == 0))
                    {
                        downloadTab.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        downloadTab.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, Main);
                Main.ErrorWindow.ShowError("");
            }
        }

        /// <summary>
        /// Header text for each section; ZipFiles uses a fixed string and any unlisted value gives
        /// an empty header.
        /// </summary>
        static string GetTabName(Section section)
        {
            switch (section)
            {
                case Section.Main:
                    {
                        return Properties.Resources.MainEvaluationTitle;
                    }
                case Section.Other:
                    {
                        return Properties.Resources.OtherPlatformsTitle;
                    }
                case Section.AddOns:
                    {
                        return Properties.Resources.AddonTitle;
                    }
                case Section.ZipFiles:
                    {
                        return "ZIP FILES";
                    }
                case Section.VirtualPrinter:
                    {
                        return Properties.Resources.VPInstallationTitle;
                    }
                default:
                    {
                        return "";
                    }
            }

        }

        /// <summary>
        /// Returns the DescriptionAttribute text on the enum member, or the member's name when it
        /// has none.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            FieldInfo fi = value.GetType().GetField(value.ToString());

            var attributes = fi.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];

            if (attributes != null && attributes.Any())
            {
                return attributes.First().Description;
            }

            return value.ToString();
        }

        /// <summary>
        /// Start button handler; all work is in StartDownloads.
        /// </summary>
        void StartButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StartDownloads();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex, Main);
                Main.ErrorWindow.ShowError("");
            }
            

        }

        /// <summary>
        /// Runs on every IsVisible change; when the tab's own Visibility is Visible at that moment
        /// it becomes the selected tab, so a Downloaded tab that RefreshItems reveals is brought
        /// forward.
        /// </summary>
        private void downloadTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (downloadTab.Visibility == Visibility.Visible)
            {
                Tabs.SelectedIndex = Tabs.Items.IndexOf(downloadTab);
            }
        }
    }
}
