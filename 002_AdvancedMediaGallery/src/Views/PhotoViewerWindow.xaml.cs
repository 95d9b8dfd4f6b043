/*
 * Shows a list of photos one at a time in a WPF window, with fade transitions, fit and zoom, a
 * borderless full-screen slideshow, casting of one photo or a timed cast slideshow, an edit panel,
 * cropping with preview, and file deletion. Next and previous navigation goes through
 * NextAsync/PrevAsync. These first ask, through an in-window overlay answered by a
 * TaskCompletionSource, whether to save pending edits. They then move _index, reload through
 * LoadCurrent and recast if a cast mode is on. Rotation and crop are written back to the photo
 * file by re-encoding through SaveReplacingFile, after which the item's size and modified date are
 * updated and the photo reloads. Category lists in the shared config are normalized in place when
 * the window is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using AdvancedMediaGallery.ViewModels;

namespace AdvancedMediaGallery.Views
{
    public partial class PhotoViewerWindow : Window
    {
        /// <summary>
        /// Placeholder shown as the first entry of both category combo boxes; picking it means "no
        /// value" and is turned into an empty string by NormalizeCategorySelection and
        /// GetValidSubCategoryFor.
        /// </summary>
        private const string NoCategory = "No Category";
        /// <summary>
        /// Holds the caller's list itself, not a copy, so removing a deleted photo here also
        /// removes it from the caller's list.
        /// </summary>
        private readonly List<MediaItem> _photos;
        private readonly MainViewModel _vm;
        private readonly AppConfig _config;
        private readonly PhotoMetadataManager _metadataManager;
        private readonly CastService _castService;
        private readonly ErrorLogger _logger;
        /// <summary>
        /// Drives the local full-screen slideshow; its Tick moves forward one photo.
        /// </summary>
        private readonly DispatcherTimer _slideshow = new();
        /// <summary>
        /// Drives the cast slideshow separately from the local one, so pausing one does not touch
        /// the other; both share the same interval.
        /// </summary>
        private readonly DispatcherTimer _castSlideshow = new();
        /// <summary>
        /// Position of the shown photo in _photos; navigation wraps it with modulo and deletion
        /// clamps it to the new last index.
        /// </summary>
        private int _index;
        /// <summary>
        /// Window chrome saved by StartSlideshow and put back by StopSlideshow.
        /// </summary>
        private WindowState _previousState;
        private WindowStyle _previousStyle;
        private ResizeMode _previousResizeMode;
        /// <summary>
        /// When true, Scroller_SizeChanged refits the photo on every resize; zoom and actual-size
        /// views set it false so resizing keeps the chosen zoom.
        /// </summary>
        private bool _fit = true;
        /// <summary>
        /// True from the start of LoadCurrent until its fade-in ends; image clicks are ignored and
        /// the save prompt is skipped while it is set.
        /// </summary>
        private bool _loadingPhoto;
        /// <summary>
        /// Set while LoadCurrent fills the category boxes, so CategoryBox_SelectionChanged does not
        /// reset the sub-category that is about to be restored.
        /// </summary>
        private bool _loadingMetadataControls;
        /// <summary>
        /// Photo chosen when the delete overlay opened; the confirm handler deletes this item
        /// rather than whatever _index points to then.
        /// </summary>
        private MediaItem? _pendingDeletePhoto;
        /// <summary>
        /// Non-null only while the save-changes overlay is open; navigation awaits its task to
        /// learn the user's choice.
        /// </summary>
        private TaskCompletionSource<bool>? _saveConfirmCompletion;
        private bool _editOpen;
        /// <summary>
        /// Unsaved rotation in the range 0 to 359, shown only through the PhotoRotation transform
        /// until SaveMetadata writes it to the file.
        /// </summary>
        private int _pendingRotationDegrees;
        private bool _castSlideshowActive;
        private bool _singlePhotoCastActive;
        private bool _castSlideshowPaused;
        /// <summary>
        /// Re-entry guard: a cast tick that arrives while the previous advance is still awaiting
        /// the save prompt or the cast call returns at once.
        /// </summary>
        private bool _castSlideshowAdvancing;
        private bool _cropMode;
        private bool _cropSelecting;
        private Point _cropStart;
        /// <summary>
        /// Selection in CropCanvas coordinates; Rect.Empty means nothing is selected.
        /// </summary>
        private Rect _cropSelectionRect = Rect.Empty;
        /// <summary>
        /// True while the image shows a cropped preview instead of the full photo.
        /// </summary>
        private bool _cropPreviewActive;
        /// <summary>
        /// Pixel rectangle, on the oriented photo from disk, that produced the preview. Save reuses
        /// it because the displayed image then no longer matches the selection's coordinates.
        /// </summary>
        private Int32Rect _cropPreviewPixelRect;
        /// <summary>
        /// Scroller settings saved by BeginCropMode and restored by EndCropMode.
        /// </summary>
        private ScrollBarVisibility _previousHorizontalScroll;
        private ScrollBarVisibility _previousVerticalScroll;
        private PanningMode _previousPanningMode;

        public PhotoViewerWindow(List<MediaItem> photos, int startIndex, MainViewModel vm)
        {
            InitializeComponent();
            _photos = photos;
            // Negative start indexes are raised to 0.
            _index = Math.Max(0, startIndex);
            _vm = vm;
            _config = vm.Config;
            _metadataManager = vm.PhotoMetadataManager;
            _castService = vm.CastService;
            _logger = vm.Logger;
            // Rewrites the shared config's category list. Blank entries are dropped, each name is
            // normalized (for example "  travel " becomes "Travel"), case-insensitive duplicates
            // are removed and the rest is sorted.
            _config.PhotoCategories = _config.PhotoCategories
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(NormalizeCategory)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c)
                .ToList();
            // Runs after the category list is normalized, because it rebuilds the sub-category map
            // keyed by exactly those categories.
            NormalizeSubCategories();
            CategoryBox.ItemsSource = new[] { NoCategory }.Concat(_config.PhotoCategories).ToList();
            // The interval is at least one second, so a configured 0 or negative value gives a
            // one-second slideshow.
            _slideshow.Interval = TimeSpan.FromSeconds(Math.Max(1, _config.SlideshowIntervalSeconds));
            _slideshow.Tick += async (_, _) => await NextAsync();
            _castSlideshow.Interval = _slideshow.Interval;
            // Cast ticks go through AdvanceCastSlideshowAsync, which skips a tick while paused or
            // while a previous advance is still running.
            _castSlideshow.Tick += async (_, _) => await AdvanceCastSlideshowAsync(1);
            // The first photo loads once the window is laid out, so Fit can read a real viewport
            // size from Scroller.
            Loaded += (_, _) => LoadCurrent();
            // Both timers stop on close so no tick runs against a closed window.
            Closed += (_, _) => { _castSlideshow.Stop(); _slideshow.Stop(); };
        }

        /// <summary>
        /// Fades the image out, fills every label and edit control from the current item, loads the
        /// photo, fits it, leaves crop mode and fades back in. It is async void, so callers get
        /// control back at the first await while _index already points at the new photo;
        /// _loadingPhoto is set before that await.
        /// </summary>
        private async void LoadCurrent()
        {
            // With no photos there is nothing to show; _index is not used.
            if (_photos.Count == 0)
                return;
            _loadingPhoto = true;
            await FadeTo(0);
            var item = _photos[_index];
            PhotoTitle.Text = $"{item.FileName}  {item.Width}x{item.Height}";
            // The label follows the date source: a user-set date gives "Date Taken", a camera date
            // gives "Date taken", otherwise "Date modified". DisplayDate is printed as MM/dd/yyyy.
            PhotoDate.Text = $"{(item.UserDate.HasValue ? "Date Taken" : item.DateTaken.HasValue ? "Date taken" : "Date modified")}: {item.DisplayDate:MM/dd/yyyy}";
            DateCaption.Text = PhotoDate.Text;
            DateBox.SelectedDate = item.DisplayDate.Date;
            CaptionBox.Text = item.Caption;
            LocationBox.Text = item.ManualLocation;
            CaptionText.Text = item.Caption;
            // Any rotation not saved for the previous photo is dropped when a photo loads.
            _pendingRotationDegrees = 0;
            ApplyPendingRotation();
            DeletePhotoButton.Visibility = _config.EnableFileDeletion ? Visibility.Visible : Visibility.Collapsed;
            UpdateCaptionDisplayMode();
            _loadingMetadataControls = true;
            // A stored category that is no longer in the config is shown as the placeholder, and
            // its sub-category list is empty.
            var selectedCategory = HasKnownCategory(item.Category) ? NormalizeCategory(item.Category) : "";
            CategoryBox.SelectedItem = string.IsNullOrWhiteSpace(selectedCategory) ? NoCategory : selectedCategory;
            LoadSubCategoryBox(selectedCategory);
            SetSubCategorySelection(selectedCategory, item.SubCategory);
            _loadingMetadataControls = false;
            // The photo is loaded before Fit, so Fit sizes it to the current viewport.
            PhotoImage.Source = ThumbnailService.LoadOrientedPhoto(item.FilePath);
            Fit();
            // Passing true also clears any selection; leaving crop mode on every load keeps a
            // selection from one photo off the next.
            EndCropMode(true);
            await FadeTo(1);
            _loadingPhoto = false;
        }
        /// <summary>
        /// Advances with wrap-around after the save prompt; with 5 photos, index 4 goes to 0. If
        /// the user chooses save and it fails, or declines with no date set, the move is cancelled.
        /// The new photo is cast when a cast slideshow asked for it or a single-photo cast is on.
        /// </summary>
        private async Task NextAsync(bool castAfterNavigation = false) { if (!await ConfirmSavePendingChangesAsync()) return; _index = (_index + 1) % _photos.Count; LoadCurrent(); if (castAfterNavigation || _singlePhotoCastActive) await CastCurrentPhotoToActiveDeviceAsync(true); }
        /// <summary>
        /// Steps back with wrap-around; adding Count before the modulo keeps the result
        /// non-negative, so with 5 photos index 0 goes to (0 - 1 + 5) % 5 = 4.
        /// </summary>
        private async Task PrevAsync(bool castAfterNavigation = false) { if (!await ConfirmSavePendingChangesAsync()) return; _index = (_index - 1 + _photos.Count) % _photos.Count; LoadCurrent(); if (castAfterNavigation || _singlePhotoCastActive) await CastCurrentPhotoToActiveDeviceAsync(true); }
        /// <summary>
        /// While a cast slideshow runs, manual navigation also sends the new photo to the device.
        /// </summary>
        private async void Prev_Click(object sender, RoutedEventArgs e) => await PrevAsync(_castSlideshowActive);
        private async void Next_Click(object sender, RoutedEventArgs e) => await NextAsync(_castSlideshowActive);

        /// <summary>
        /// Each step scales by 1.2, so two zoom-ins give 1.44; clearing _fit stops a resize from
        /// undoing the zoom.
        /// </summary>
        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            _fit = false;
            Scale.ScaleX *= 1.2;
            Scale.ScaleY *= 1.2;
        }

        /// <summary>
        /// Dividing by the same 1.2 means one zoom-in followed by one zoom-out returns to the
        /// starting scale.
        /// </summary>
        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            _fit = false;
            Scale.ScaleX /= 1.2;
            Scale.ScaleY /= 1.2;
        }

        private void Fit_Click(object sender, RoutedEventArgs e) => Fit();
        private void Actual_Click(object sender, RoutedEventArgs e) => Actual();

        /// <summary>
        /// The running state of the slideshow timer decides whether this click starts or stops it.
        /// </summary>
        private void Slide_Click(object sender, RoutedEventArgs e)
        {
            if (_slideshow.IsEnabled) StopSlideshow();
            else StartSlideshow();
        }

        /// <summary>
        /// When casting, clears both cast modes locally, then stops the device; the button resets
        /// only if stopping succeeded. Otherwise casts the current photo through CastUiHelper,
        /// which returns the chosen device or null, and marks single-photo casting so later
        /// navigation recasts.
        /// </summary>
        private async void Cast_Click(object sender, RoutedEventArgs e)
        {
            if (_castService.IsCasting) { _singlePhotoCastActive = false; StopCastSlideshowLocal(); if (await CastUiHelper.StopCastingAsync(_castService, _logger, this)) { CastButton.Content = "Cast"; CastButton.Tag = null; } return; }
            if (_photos.Count == 0) return;
            var device = await CastUiHelper.CastMediaAsync(_castService, _photos[_index], _logger, this);
            if (device == null) return;
            _singlePhotoCastActive = true;
            CastButton.Content = $"Stop Cast ({DisplayCastDeviceName(device)})";
            CastButton.Tag = "Active";
        }

        /// <summary>
        /// While a cast slideshow runs, the button toggles pause: pausing stops only the timer and
        /// keeps the device. To start one, pending edits must be resolved first. An already
        /// connected device is reused and sent the current photo; otherwise CastUiHelper picks a
        /// device. Single-photo mode is cleared because the slideshow now drives recasting.
        /// </summary>
        private async void CastSlideshow_Click(object sender, RoutedEventArgs e)
        {
            if (_castSlideshowActive) { _castSlideshowPaused = !_castSlideshowPaused; if (_castSlideshowPaused) _castSlideshow.Stop(); else _castSlideshow.Start(); UpdateCastSlideshowButtons(); return; }
            if (_photos.Count == 0) return;
            if (!await ConfirmSavePendingChangesAsync()) return;
            CastDevice? device;
            if (_castService.CurrentDevice != null) { device = _castService.CurrentDevice; if (!await CastCurrentPhotoToActiveDeviceAsync(true)) return; }
            else { device = await CastUiHelper.CastMediaAsync(_castService, _photos[_index], _logger, this); if (device == null) return; }
            _castSlideshowActive = true; _singlePhotoCastActive = false; _castSlideshowPaused = false; _castSlideshow.Start();
            CastButton.Content = $"Stop Cast ({DisplayCastDeviceName(device)})"; CastButton.Tag = "Active"; UpdateCastSlideshowButtons();
        }

        /// <summary>
        /// Zero or a positive direction moves forward, a negative one moves back; the finally block
        /// lowers the guard even if navigation throws.
        /// </summary>
        private async Task AdvanceCastSlideshowAsync(int direction)
        {
            if (!_castSlideshowActive || _castSlideshowPaused || _castSlideshowAdvancing) return;
            _castSlideshowAdvancing = true;
            try { if (direction >= 0) await NextAsync(true); else await PrevAsync(true); }
            finally { _castSlideshowAdvancing = false; }
        }

        /// <summary>
        /// Sends the current photo to the connected device. It returns false and ends both cast
        /// modes when no device is connected or the send throws; showErrors decides whether the
        /// user sees a dialog.
        /// </summary>
        private async Task<bool> CastCurrentPhotoToActiveDeviceAsync(bool showErrors)
        {
            if (_photos.Count == 0) return false;
            if (_castService.CurrentDevice == null) { StopCastSlideshowLocal(); _singlePhotoCastActive = false; if (showErrors) OverlayDialog.Show(this, "The cast device is no longer connected. Photo casting was stopped.", "MelmeDor"); return false; }
            try { await _castService.CastAsync(_castService.CurrentDevice, _photos[_index]); return true; }
            catch (Exception ex) { _logger.Log("Cast slideshow could not send photo: " + _photos[_index].FilePath, ex); StopCastSlideshowLocal(); _singlePhotoCastActive = false; if (showErrors) OverlayDialog.Show(this, "MelmeDor could not send the photo to the cast device. Photo casting was stopped.", "MelmeDor"); return false; }
        }

        /// <summary>
        /// Resets only this window's cast slideshow state and buttons; it does not disconnect the
        /// device.
        /// </summary>
        private void StopCastSlideshowLocal()
        {
            _castSlideshow.Stop();
            _castSlideshowActive = false;
            _castSlideshowPaused = false;
            _castSlideshowAdvancing = false;
            UpdateCastSlideshowButtons();
        }

        /// <summary>
        /// The button text shows the next action, "Resume" while paused and "Pause" while running.
        /// </summary>
        private void UpdateCastSlideshowButtons()
        {
            if (!_castSlideshowActive) { CastSlideshowButton.Content = "Cast Slideshow"; CastSlideshowButton.Tag = null; return; }
            CastSlideshowButton.Content = _castSlideshowPaused ? "Resume Cast Show" : "Pause Cast Show";
            CastSlideshowButton.Tag = "Active";
        }

        /// <summary>
        /// Sizes the image, its surface and the crop canvas all to the scroller viewport, with a
        /// minimum of 1, and lets Uniform stretch letterbox the photo. Keeping CropCanvas the same
        /// size as the image is what lets GetDisplayedPhotoRect map canvas points onto the photo.
        /// </summary>
        private void Fit()
        {
            _fit = true;
            PhotoImage.Stretch = Stretch.Uniform;
            PhotoImage.Width = Math.Max(1, Scroller.ViewportWidth);
            PhotoImage.Height = Math.Max(1, Scroller.ViewportHeight);
            PhotoSurface.Width = PhotoImage.Width;
            PhotoSurface.Height = PhotoImage.Height;
            CropCanvas.Width = PhotoImage.Width;
            CropCanvas.Height = PhotoImage.Height;
            Scale.ScaleX = Scale.ScaleY = 1;
        }

        /// <summary>
        /// Ignored in crop mode, which relies on the fitted layout set by BeginCropMode. NaN sizes
        /// return each element to automatic sizing so the unstretched photo can overflow and
        /// scroll.
        /// </summary>
        private void Actual()
        {
            if (_cropMode) return;
            _fit = false;
            PhotoImage.Stretch = Stretch.None;
            PhotoImage.Width = double.NaN;
            PhotoImage.Height = double.NaN;
            PhotoSurface.Width = double.NaN;
            PhotoSurface.Height = double.NaN;
            CropCanvas.Width = double.NaN;
            CropCanvas.Height = double.NaN;
            Scale.ScaleX = Scale.ScaleY = 1;
        }
        /// <summary>
        /// Only fit mode follows window resizes.
        /// </summary>
        private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e) { if (_fit) Fit(); }

        /// <summary>
        /// Saves the fields including category, then closes the panel without a second save prompt
        /// and reloads so the title and date labels show the new values.
        /// </summary>
        private void SaveMetadata_Click(object sender, RoutedEventArgs e)
        {
            if (_photos.Count == 0)
                return;
            if (!SaveMetadata(true))
                return;
            CloseEdit(true, false);
            LoadCurrent();
        }
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (_editOpen)
                CloseEdit(true);
            else
                OpenEdit();
        }
        private void CloseEdit_Click(object sender, RoutedEventArgs e) => CloseEdit(true);
        /// <summary>
        /// Animates the backdrop and panel opacity to 1 and slides the panel from its offset to X =
        /// 0.
        /// </summary>
        private void OpenEdit()
        {
            EditBackdrop.Visibility = Visibility.Visible;
            EditPanel.Visibility = Visibility.Visible;
            _editOpen = true;
            EditButton.Content = "Close Edit";
            EditButton.Tag = "Active";
            EditBackdrop.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));
            EditPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));
            EditSlideTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        }
        /// <summary>
        /// Returns false only when the user chose to save and saving failed, so the panel stays
        /// open. Declining discards the control values. With confirmSave false the prompt is
        /// skipped and the controls are left as they are. The panel slides 380 units right and is
        /// collapsed after the animation completes.
        /// </summary>
        private bool CloseEdit(bool animate, bool confirmSave = true)
        {
            // Already closed and hidden, so there is nothing to confirm or animate.
            if (!_editOpen && EditPanel.Visibility != Visibility.Visible)
                return true;
            if (confirmSave)
            {
                var changes = GetPendingMetadataChanges();
                if (changes.Count > 0)
                {
                    var save = OverlayDialog.Confirm(this, "Save changes to this photo before closing edit?" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, changes), "Save photo changes?");
                    if (save && !SaveMetadata(true))
                        return false;
                    if (!save)
                        DiscardEditChanges();
                }
            }
            _editOpen = false;
            EditButton.Content = "Edit";
            EditButton.Tag = null;
            if (!animate)
            {
                // Without animation the panel jumps straight to its closed offset and hides at
                // once.
                EditSlideTransform.X = 380;
                EditPanel.Visibility = Visibility.Collapsed;
                EditBackdrop.Visibility = Visibility.Collapsed;
            }
            else
            {
                var anim = new DoubleAnimation(380, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
                anim.Completed += (_, _) => { EditPanel.Visibility = Visibility.Collapsed; EditBackdrop.Visibility = Visibility.Collapsed; };
                EditBackdrop.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)));
                EditSlideTransform.BeginAnimation(TranslateTransform.XProperty, anim);
            }
            return true;
        }
        private void RotateLeft_Click(object sender, RoutedEventArgs e) => RotatePhoto(-90);
        private void RotateRight_Click(object sender, RoutedEventArgs e) => RotatePhoto(90);
        /// <summary>
        /// Leaves crop mode first, because a selection made on the unrotated view would no longer
        /// match. The total is kept in 0 to 359, so one left turn from 0 gives 270; the image is
        /// then refitted for its new shape.
        /// </summary>
        private void RotatePhoto(int degrees)
        {
            EndCropMode(true);
            _pendingRotationDegrees = NormalizeDegrees(_pendingRotationDegrees + degrees);
            ApplyPendingRotation();
            Fit();
        }
        /// <summary>
        /// Puts the edit controls back to the item's stored values and drops pending rotation.
        /// SaveMetadata also calls it after saving, to sync the controls with what was just stored.
        /// </summary>
        private void DiscardEditChanges()
        {
            if (_photos.Count == 0)
                return;
            var item = _photos[_index];
            CaptionBox.Text = item.Caption;
            LocationBox.Text = item.ManualLocation;
            DateBox.SelectedDate = item.DisplayDate.Date;
            var selectedCategory = HasKnownCategory(item.Category) ? NormalizeCategory(item.Category) : "";
            CategoryBox.SelectedItem = string.IsNullOrWhiteSpace(selectedCategory) ? NoCategory : selectedCategory;
            LoadSubCategoryBox(selectedCategory);
            SetSubCategorySelection(selectedCategory, item.SubCategory);
            _pendingRotationDegrees = 0;
            ApplyPendingRotation();
            Fit();
        }
        /// <summary>
        /// Available only when file deletion is enabled in the config. It stops the cast slideshow,
        /// hides the edit panel without a save prompt, remembers the photo and shows the
        /// confirmation overlay.
        /// </summary>
        private void DeletePhoto_Click(object sender, RoutedEventArgs e)
        {
            if (_photos.Count == 0 || !_config.EnableFileDeletion)
                return;
            StopCastSlideshowLocal();
            CloseEditImmediately();
            _pendingDeletePhoto = _photos[_index];
            DeleteConfirmFileName.Text = _pendingDeletePhoto.FileName;
            DeleteConfirmOverlay.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Passing null to BeginAnimation removes running animations, so the direct assignments
        /// below take effect instead of being overridden by an animation still in progress.
        /// </summary>
        private void CloseEditImmediately()
        {
            _editOpen = false;
            EditButton.Content = "Edit";
            EditButton.Tag = null;
            EditPanel.BeginAnimation(OpacityProperty, null);
            EditBackdrop.BeginAnimation(OpacityProperty, null);
            EditSlideTransform.BeginAnimation(TranslateTransform.XProperty, null);
            EditSlideTransform.X = 380;
            EditPanel.Visibility = Visibility.Collapsed;
            EditBackdrop.Visibility = Visibility.Collapsed;
        }
        private void CancelDeletePhoto_Click(object sender, RoutedEventArgs e)
        {
            _pendingDeletePhoto = null;
            DeleteConfirmOverlay.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Deletes through the view model. On failure it shows the error and reloads the same
        /// photo. On success it removes the item and closes the window if none remain. Otherwise
        /// _index is clamped: deleting the last of 5 photos at index 4 leaves index 3, while
        /// deleting a middle photo keeps the index, so the following photo is shown.
        /// </summary>
        private void ConfirmDeletePhoto_Click(object sender, RoutedEventArgs e)
        {
            if (_pendingDeletePhoto == null)
                return;
            var item = _pendingDeletePhoto;
            _pendingDeletePhoto = null;
            DeleteConfirmOverlay.Visibility = Visibility.Collapsed;
            _slideshow.Stop();
            // The shown bitmap is released before deletion; LoadCurrent puts it back if deletion
            // fails.
            PhotoImage.Source = null;
            if (!_vm.DeleteMediaFile(item, out string error))
            {
                OverlayDialog.Show(this, error, "Delete failed");
                LoadCurrent();
                return;
            }
            _photos.Remove(item);
            if (_photos.Count == 0)
            {
                Close();
                return;
            }
            _index = Math.Min(_index, _photos.Count - 1);
            LoadCurrent();
        }

        /// <summary>
        /// Saves the window chrome, then goes borderless, non-resizable, maximized and topmost. It
        /// hides the top bar and edit panel, disables scroll bars and fits the photo. The timer
        /// starts before UpdateCaptionDisplayMode so that method sees the slideshow as running and
        /// shows a non-empty caption.
        /// </summary>
        private void StartSlideshow()
        {
            _previousState = WindowState;
            _previousStyle = WindowStyle;
            _previousResizeMode = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            Topmost = true;
            TopBar.Visibility = Visibility.Collapsed;
            EditPanel.Visibility = Visibility.Collapsed;
            EditBackdrop.Visibility = Visibility.Collapsed;
            Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Fit();
            _slideshow.Start();
            UpdateCaptionDisplayMode();
            SlideButton.Content = "Stop";
        }

        /// <summary>
        /// Restores the saved chrome and shows the edit panel again only if it was open before.
        /// Scroll bars go back to Auto rather than to earlier values, and the slideshow caption is
        /// hidden.
        /// </summary>
        private void StopSlideshow()
        {
            _slideshow.Stop();
            Topmost = false;
            TopBar.Visibility = Visibility.Visible;
            if (_editOpen)
                EditPanel.Visibility = Visibility.Visible;
            CaptionText.Visibility = Visibility.Collapsed;
            Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            WindowStyle = _previousStyle;
            ResizeMode = _previousResizeMode;
            WindowState = _previousState;
            SlideButton.Content = "Slideshow";
        }

        /// <summary>
        /// Captions overlay the photo only during the slideshow and only when there is text.
        /// </summary>
        private void UpdateCaptionDisplayMode()
        {
            if (_slideshow.IsEnabled)
            {
                CaptionText.Visibility = string.IsNullOrWhiteSpace(CaptionText.Text) ? Visibility.Collapsed : Visibility.Visible;
                return;
            }

            CaptionText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Escape first leaves crop mode and marks the key handled; only when not cropping does it
        /// stop a running slideshow.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _cropMode)
            {
                EndCropMode(true);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape && _slideshow.IsEnabled)
                StopSlideshow();
        }

        /// <summary>
        /// Left click moves forward and right click moves back; neither passes a cast flag, but a
        /// single-photo cast still recasts through _singlePhotoCastActive.
        /// </summary>
        private async void PhotoImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ShouldIgnoreImageClick(e))
                return;
            await NextAsync();
            e.Handled = true;
        }

        private async void PhotoImage_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ShouldIgnoreImageClick(e))
                return;
            await PrevAsync();
            e.Handled = true;
        }

        /// <summary>
        /// Clicks are ignored during a fade, during the slideshow and in crop mode, where clicks
        /// draw the selection.
        /// </summary>
        private bool ShouldIgnoreImageClick(MouseButtonEventArgs e)
        {
            return _loadingPhoto || _slideshow.IsEnabled || _cropMode;
        }

        /// <summary>
        /// Toggles crop mode. Starting is refused while a rotation is pending, because crop
        /// coordinates are mapped onto the photo as stored on disk. The slideshow is stopped, and
        /// the edit panel must close successfully, which may prompt to save, before cropping
        /// begins.
        /// </summary>
        private void Crop_Click(object sender, RoutedEventArgs e)
        {
            if (_cropMode)
            {
                EndCropMode(true);
                return;
            }
            if (_photos.Count == 0)
                return;
            if (_pendingRotationDegrees != 0)
            {
                OverlayDialog.Show(this, "Save the pending rotation before cropping so the crop area matches the saved photo.", "Save rotation first");
                return;
            }
            StopSlideshowIfNeeded();
            if (_editOpen && !CloseEdit(true))
                return;
            BeginCropMode();
        }

        /// <summary>
        /// Saves the scroller settings before changing them, fits the photo so canvas and image
        /// line up, and turns off scrolling and panning so drags only draw the selection. It starts
        /// with no selection and no preview.
        /// </summary>
        private void BeginCropMode()
        {
            _cropMode = true;
            _cropSelecting = false;
            _previousHorizontalScroll = Scroller.HorizontalScrollBarVisibility;
            _previousVerticalScroll = Scroller.VerticalScrollBarVisibility;
            _previousPanningMode = Scroller.PanningMode;
            Fit();
            Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Scroller.PanningMode = PanningMode.None;
            CropCanvas.Visibility = Visibility.Visible;
            CropCanvas.IsHitTestVisible = true;
            CropToolbar.Visibility = Visibility.Visible;
            CropButton.Content = "Cancel Crop";
            CropButton.Tag = "Active";
            PhotoSurface.Cursor = Cursors.Cross;
            ClearCropSelection();
            ClearCropPreviewState();
            UpdateCropButtons();
        }

        /// <summary>
        /// Returns early when crop mode is already off and the canvas is hidden, which makes the
        /// call from LoadCurrent harmless. Captures are released in case a drag was still running.
        /// Scroll bars stay disabled if the slideshow is running. Every call in this file passes
        /// true for clearSelection.
        /// </summary>
        private void EndCropMode(bool clearSelection)
        {
            if (!_cropMode && CropCanvas.Visibility != Visibility.Visible)
                return;
            _cropMode = false;
            _cropSelecting = false;
            CropCanvas.ReleaseMouseCapture();
            CropCanvas.ReleaseAllTouchCaptures();
            CropCanvas.Visibility = Visibility.Collapsed;
            CropCanvas.IsHitTestVisible = false;
            CropToolbar.Visibility = Visibility.Collapsed;
            CropButton.Content = "Crop";
            CropButton.Tag = null;
            PhotoSurface.Cursor = null;
            Scroller.PanningMode = _previousPanningMode;
            Scroller.HorizontalScrollBarVisibility = _slideshow.IsEnabled ? ScrollBarVisibility.Disabled : _previousHorizontalScroll;
            Scroller.VerticalScrollBarVisibility = _slideshow.IsEnabled ? ScrollBarVisibility.Disabled : _previousVerticalScroll;
            ClearCropPreviewState();
            if (clearSelection)
                ClearCropSelection();
        }

        private void StopSlideshowIfNeeded()
        {
            if (_slideshow.IsEnabled)
                StopSlideshow();
        }

        /// <summary>
        /// Capturing the mouse keeps move and up events arriving even when the pointer leaves the
        /// canvas; the points are clamped to the photo later.
        /// </summary>
        private void CropCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            StartCropSelection(e.GetPosition(CropCanvas));
            CropCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void CropCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_cropSelecting)
                return;
            UpdateCropSelection(e.GetPosition(CropCanvas));
            e.Handled = true;
        }

        /// <summary>
        /// Runs even without an active drag; FinishCropSelection ignores it then.
        /// </summary>
        private void CropCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FinishCropSelection(e.GetPosition(CropCanvas));
            CropCanvas.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Touch follows the same start, update and finish path as the mouse, capturing the touch
        /// device instead.
        /// </summary>
        private void CropCanvas_TouchDown(object? sender, TouchEventArgs e)
        {
            StartCropSelection(e.GetTouchPoint(CropCanvas).Position);
            e.TouchDevice.Capture(CropCanvas);
            e.Handled = true;
        }

        private void CropCanvas_TouchMove(object? sender, TouchEventArgs e)
        {
            if (!_cropSelecting)
                return;
            UpdateCropSelection(e.GetTouchPoint(CropCanvas).Position);
            e.Handled = true;
        }

        private void CropCanvas_TouchUp(object? sender, TouchEventArgs e)
        {
            FinishCropSelection(e.GetTouchPoint(CropCanvas).Position);
            e.TouchDevice.Capture(null);
            e.Handled = true;
        }

        /// <summary>
        /// If a preview is showing, the full photo is reloaded first so the new drag is measured
        /// against the whole image. Presses outside the letterboxed photo area start nothing.
        /// </summary>
        private void StartCropSelection(Point point)
        {
            if (!_cropMode)
                return;
            if (_cropPreviewActive)
                RestoreCropSourceFromDisk(true);
            var imageRect = GetDisplayedPhotoRect();
            if (!imageRect.Contains(point))
                return;
            _cropSelecting = true;
            // The start point is clamped onto the photo rectangle so every selection stays within
            // it.
            _cropStart = ClampPointToRect(point, imageRect);
            UpdateCropSelection(_cropStart);
        }

        private void FinishCropSelection(Point point)
        {
            if (!_cropSelecting)
                return;
            UpdateCropSelection(point);
            _cropSelecting = false;
        }

        /// <summary>
        /// Rect built from two points normalizes direction, so dragging from (200,150) up-left to
        /// (100,50) gives X=100, Y=50, 100 by 100. A selection narrower or shorter than 1 unit is
        /// cleared, so a plain click leaves nothing selected.
        /// </summary>
        private void UpdateCropSelection(Point point)
        {
            var imageRect = GetDisplayedPhotoRect();
            if (imageRect.IsEmpty)
                return;
            var clamped = ClampPointToRect(point, imageRect);
            _cropSelectionRect = new Rect(_cropStart, clamped);
            if (_cropSelectionRect.Width < 1 || _cropSelectionRect.Height < 1)
            {
                ClearCropSelection();
                return;
            }
            ShowCropSelection(_cropSelectionRect, imageRect);
        }

        /// <summary>
        /// Draws the selection and four shades over the rest of the photo. Top and bottom shades
        /// span the full photo width; left and right cover only the selection's height, so the
        /// shades do not overlap. Any change here drops preview state, because the stored preview
        /// rectangle would no longer match.
        /// </summary>
        private void ShowCropSelection(Rect selection, Rect imageRect)
        {
            SetCanvasRect(CropSelection, selection);
            CropSelection.Visibility = Visibility.Visible;
            SetCanvasRect(CropShadeTop, new Rect(imageRect.X, imageRect.Y, imageRect.Width, Math.Max(0, selection.Y - imageRect.Y)));
            SetCanvasRect(CropShadeLeft, new Rect(imageRect.X, selection.Y, Math.Max(0, selection.X - imageRect.X), selection.Height));
            SetCanvasRect(CropShadeRight, new Rect(selection.Right, selection.Y, Math.Max(0, imageRect.Right - selection.Right), selection.Height));
            SetCanvasRect(CropShadeBottom, new Rect(imageRect.X, selection.Bottom, imageRect.Width, Math.Max(0, imageRect.Bottom - selection.Bottom)));
            CropShadeTop.Visibility = CropShadeLeft.Visibility = CropShadeRight.Visibility = CropShadeBottom.Visibility = Visibility.Visible;
            ClearCropPreviewState();
            UpdateCropButtons();
        }

        /// <summary>
        /// Negative sizes are raised to 0 because WPF rejects negative Width and Height.
        /// </summary>
        private static void SetCanvasRect(System.Windows.Shapes.Rectangle rectangle, Rect rect)
        {
            Canvas.SetLeft(rectangle, rect.X);
            Canvas.SetTop(rectangle, rect.Y);
            rectangle.Width = Math.Max(0, rect.Width);
            rectangle.Height = Math.Max(0, rect.Height);
        }

        /// <summary>
        /// Emptying the rectangle also disables the preview and recrop buttons through
        /// UpdateCropButtons.
        /// </summary>
        private void ClearCropSelection()
        {
            _cropSelectionRect = Rect.Empty;
            CropSelection.Visibility = Visibility.Collapsed;
            CropShadeTop.Visibility = CropShadeLeft.Visibility = CropShadeRight.Visibility = CropShadeBottom.Visibility = Visibility.Collapsed;
            UpdateCropButtons();
        }

        private void CancelCrop_Click(object sender, RoutedEventArgs e) => EndCropMode(true);

        /// <summary>
        /// Maps the selection onto the photo as loaded from disk and shows that crop as the image.
        /// The pixel rectangle is stored because after Fit the displayed image is the crop itself.
        /// Selection visuals are hidden but _cropSelectionRect is kept so Recrop can show it again,
        /// and the canvas stops taking input while previewing.
        /// </summary>
        private void PreviewCrop_Click(object sender, RoutedEventArgs e)
        {
            if (_photos.Count == 0 || _cropSelectionRect.IsEmpty)
                return;
            try
            {
                var source = ThumbnailService.LoadOrientedPhoto(_photos[_index].FilePath);
                if (!TryGetCropPixelRect(source, out Int32Rect pixelRect))
                {
                    OverlayDialog.Show(this, "Select a larger crop area before previewing.", "Crop area too small");
                    return;
                }
                var preview = new CroppedBitmap(source, pixelRect);
                preview.Freeze();
                _cropPreviewActive = true;
                _cropPreviewPixelRect = pixelRect;
                PhotoImage.Source = preview;
                Fit();
                HideCropSelectionVisuals();
                CropCanvas.IsHitTestVisible = false;
                PhotoSurface.Cursor = null;
                CropPromptText.Text = "Previewing crop";
                UpdateCropButtons();
            }
            catch (Exception ex)
            {
                _logger.Log("Photo crop preview could not be created: " + _photos[_index].FilePath, ex);
                OverlayDialog.Show(this, "MelmeDor could not preview this crop.", "Preview failed");
            }
        }

        private void Recrop_Click(object sender, RoutedEventArgs e) => RestoreCropSourceFromDisk(true);

        /// <summary>
        /// Crops the oriented photo from disk using the preview rectangle when a preview is
        /// showing, or else the live selection. It writes the file in the photo's own format
        /// through a temporary file, updates the item's size and modified date, and saves the
        /// library cache. Unsupported extensions stop before anything is written. On failure it
        /// logs and reloads, which restores the image cleared before writing.
        /// </summary>
        private void SaveCrop_Click(object sender, RoutedEventArgs e)
        {
            if (_photos.Count == 0 || _cropSelectionRect.IsEmpty)
                return;
            var item = _photos[_index];
            try
            {
                var source = ThumbnailService.LoadOrientedPhoto(item.FilePath);
                if (!TryGetCropPixelRectForSave(source, out Int32Rect pixelRect))
                {
                    OverlayDialog.Show(this, "Select a larger crop area before saving.", "Crop area too small");
                    return;
                }
                var cropped = new CroppedBitmap(source, pixelRect);
                cropped.Freeze();
                var encoder = CreateEncoderFor(item.FilePath);
                if (encoder == null)
                {
                    OverlayDialog.Show(this, "This photo type cannot be cropped and saved to disk yet.", "Crop not saved");
                    return;
                }
                PhotoImage.Source = null;
                encoder.Frames.Add(BitmapFrame.Create(cropped));
                SaveReplacingFile(encoder, item.FilePath);
                item.DateModified = File.GetLastWriteTime(item.FilePath);
                item.Width = cropped.PixelWidth;
                item.Height = cropped.PixelHeight;
                _vm.LibraryCacheManager.Save(_vm.Library);
                EndCropMode(true);
                LoadCurrent();
            }
            catch (Exception ex)
            {
                _logger.Log("Photo crop could not be saved: " + item.FilePath, ex);
                OverlayDialog.Show(this, "MelmeDor could not save the cropped photo. The file may be read-only or in use.", "Crop not saved");
                LoadCurrent();
            }
        }

        /// <summary>
        /// Once a preview is showing, the live selection belongs to a different image layout, so
        /// the stored preview rectangle is used instead.
        /// </summary>
        private bool TryGetCropPixelRectForSave(BitmapSource source, out Int32Rect cropRect)
        {
            if (_cropPreviewActive)
            {
                cropRect = _cropPreviewPixelRect;
                return cropRect.Width > 1 && cropRect.Height > 1;
            }
            return TryGetCropPixelRect(source, out cropRect);
        }

        /// <summary>
        /// Reloads the full photo and refits it, which gives the same layout as before the preview,
        /// so the kept canvas selection lines up with the photo again. Dragging is turned back on.
        /// </summary>
        private void RestoreCropSourceFromDisk(bool showSelection)
        {
            if (_photos.Count == 0)
                return;
            PhotoImage.Source = ThumbnailService.LoadOrientedPhoto(_photos[_index].FilePath);
            ClearCropPreviewState();
            Fit();
            CropCanvas.IsHitTestVisible = true;
            PhotoSurface.Cursor = Cursors.Cross;
            CropPromptText.Text = "Drag to select crop area";
            if (showSelection && !_cropSelectionRect.IsEmpty)
                ShowCropSelection(_cropSelectionRect, GetDisplayedPhotoRect());
            else
                HideCropSelectionVisuals();
            UpdateCropButtons();
        }

        private void HideCropSelectionVisuals()
        {
            CropSelection.Visibility = Visibility.Collapsed;
            CropShadeTop.Visibility = CropShadeLeft.Visibility = CropShadeRight.Visibility = CropShadeBottom.Visibility = Visibility.Collapsed;
        }

        private void ClearCropPreviewState()
        {
            _cropPreviewActive = false;
            _cropPreviewPixelRect = default;
        }

        /// <summary>
        /// A usable selection is at least 16 by 16 canvas units, the same minimum
        /// TryGetCropPixelRect applies. Save stays enabled during a preview even though the visible
        /// selection is hidden.
        /// </summary>
        private void UpdateCropButtons()
        {
            bool hasUsableSelection = !_cropSelectionRect.IsEmpty && _cropSelectionRect.Width >= 16 && _cropSelectionRect.Height >= 16;
            PreviewCropButton.IsEnabled = hasUsableSelection && !_cropPreviewActive;
            RecropButton.IsEnabled = hasUsableSelection;
            SaveCropButton.IsEnabled = hasUsableSelection || _cropPreviewActive;
            if (!_cropPreviewActive)
                CropPromptText.Text = hasUsableSelection ? "Preview, adjust, or save crop" : "Drag to select crop area";
        }

        /// <summary>
        /// Converts the canvas selection into a pixel rectangle on source. Example: a 4000x3000
        /// photo in an 800x800 canvas shows as 800x600 at top 100, so both scales are 5. A
        /// selection at (100,200) sized 400x300 becomes x=500, y=(200-100)*5=500, 2000x1500. Floor
        /// on the origin and ceiling on the size round outward to whole pixels; the clamps keep the
        /// rectangle inside the bitmap.
        /// </summary>
        private bool TryGetCropPixelRect(BitmapSource source, out Int32Rect cropRect)
        {
            cropRect = default;
            var imageRect = GetDisplayedPhotoRect();
            if (imageRect.IsEmpty || _cropSelectionRect.IsEmpty)
                return false;

            // Only the part of the selection over the photo counts, and that part must be at least
            // 16 by 16 units.
            var clippedSelection = Rect.Intersect(_cropSelectionRect, imageRect);
            if (clippedSelection.Width < 16 || clippedSelection.Height < 16)
                return false;

            double scaleX = source.PixelWidth / imageRect.Width;
            double scaleY = source.PixelHeight / imageRect.Height;
            int x = (int)Math.Floor((clippedSelection.X - imageRect.X) * scaleX);
            int y = (int)Math.Floor((clippedSelection.Y - imageRect.Y) * scaleY);
            int width = (int)Math.Ceiling(clippedSelection.Width * scaleX);
            int height = (int)Math.Ceiling(clippedSelection.Height * scaleY);
            x = Math.Clamp(x, 0, Math.Max(0, source.PixelWidth - 1));
            y = Math.Clamp(y, 0, Math.Max(0, source.PixelHeight - 1));
            width = Math.Clamp(width, 1, source.PixelWidth - x);
            height = Math.Clamp(height, 1, source.PixelHeight - y);
            cropRect = new Int32Rect(x, y, width, height);
            return width > 1 && height > 1;
        }

        /// <summary>
        /// Works out where the photo sits on the canvas. With Uniform stretch the smaller of the
        /// two ratios sets the scale and the photo is centered: a 4000x3000 photo in 800x800 gets
        /// scale 0.2 and shows as 800x600 at (0,100). With no stretch the photo starts at the
        /// top-left and is cut to the viewport. The canvas size is used when known, otherwise the
        /// image's.
        /// </summary>
        private Rect GetDisplayedPhotoRect()
        {
            if (PhotoImage.Source is not BitmapSource source)
                return Rect.Empty;
            double viewportWidth = CropCanvas.ActualWidth > 0 ? CropCanvas.ActualWidth : PhotoImage.ActualWidth;
            double viewportHeight = CropCanvas.ActualHeight > 0 ? CropCanvas.ActualHeight : PhotoImage.ActualHeight;
            if (viewportWidth <= 0 || viewportHeight <= 0 || source.PixelWidth <= 0 || source.PixelHeight <= 0)
                return Rect.Empty;

            if (PhotoImage.Stretch == Stretch.None)
                return new Rect(0, 0, Math.Min(viewportWidth, source.PixelWidth), Math.Min(viewportHeight, source.PixelHeight));

            double scale = Math.Min(viewportWidth / source.PixelWidth, viewportHeight / source.PixelHeight);
            double width = source.PixelWidth * scale;
            double height = source.PixelHeight * scale;
            double left = (viewportWidth - width) / 2.0;
            double top = (viewportHeight - height) / 2.0;
            return new Rect(left, top, width, height);
        }

        private static Point ClampPointToRect(Point point, Rect rect)
        {
            return new Point(
                Math.Clamp(point.X, rect.X, rect.Right),
                Math.Clamp(point.Y, rect.Y, rect.Bottom));
        }

        /// <summary>
        /// Returns true when navigation may go ahead. With no photos, during a load or with no
        /// changes, it proceeds at once. A failed save blocks the move, and so does declining while
        /// the date is empty. Declining otherwise proceeds, and the next LoadCurrent overwrites the
        /// edited controls.
        /// </summary>
        private async Task<bool> ConfirmSavePendingChangesAsync()
        {
            if (_photos.Count == 0 || _loadingPhoto)
                return true;
            var changes = GetPendingMetadataChanges();
            if (changes.Count == 0)
                return true;
            bool save = await ShowSaveChangesOverlayAsync(changes);
            if (save && !SaveMetadata(true))
                return false;
            if (!save && !IsDisplayDateValid())
                return false;
            return true;
        }

        /// <summary>
        /// A second request while the overlay is open gets the same pending task instead of a
        /// second overlay.
        /// </summary>
        private Task<bool> ShowSaveChangesOverlayAsync(List<string> changes)
        {
            if (_saveConfirmCompletion != null)
                return _saveConfirmCompletion.Task;
            SaveConfirmChangesText.Text = string.Join(Environment.NewLine, changes);
            SaveConfirmOverlay.Visibility = Visibility.Visible;
            _saveConfirmCompletion = new TaskCompletionSource<bool>();
            return _saveConfirmCompletion.Task;
        }

        private void CancelSaveChanges_Click(object sender, RoutedEventArgs e) => CompleteSaveChangesOverlay(false);
        private void ConfirmSaveChanges_Click(object sender, RoutedEventArgs e) => CompleteSaveChangesOverlay(true);

        /// <summary>
        /// The field is cleared before the result is set, so code that resumes on the result and
        /// opens a new prompt gets a fresh source. TrySetResult does nothing when no task is
        /// pending.
        /// </summary>
        private void CompleteSaveChangesOverlay(bool saveChanges)
        {
            SaveConfirmOverlay.Visibility = Visibility.Collapsed;
            var completion = _saveConfirmCompletion;
            _saveConfirmCompletion = null;
            completion?.TrySetResult(saveChanges);
        }

        /// <summary>
        /// Lists each difference between the edit controls and the stored item, as text for the
        /// save prompt. Caption and location are trimmed and compared exactly. Categories are
        /// compared case-insensitively after normalization, and stored values not in the config
        /// count as empty. An empty date picker is always listed, so the prompt appears whenever
        /// the date is cleared.
        /// </summary>
        private List<string> GetPendingMetadataChanges()
        {
            var item = _photos[_index];
            var changes = new List<string>();
            string caption = CaptionBox.Text.Trim();
            if (!string.Equals(item.Caption ?? "", caption, StringComparison.Ordinal))
                changes.Add($"Caption: \"{item.Caption}\" to \"{caption}\"");
            string location = LocationBox.Text.Trim();
            if (!string.Equals(item.ManualLocation ?? "", location, StringComparison.Ordinal))
                changes.Add($"Location: \"{item.ManualLocation}\" to \"{location}\"");
            if (_pendingRotationDegrees != 0)
                changes.Add($"Rotation: {_pendingRotationDegrees} degrees");
            string selectedCategory = GetSelectedCategory();
            string currentCategory = HasKnownCategory(item.Category) ? NormalizeCategory(item.Category) : "";
            if (!string.Equals(currentCategory, selectedCategory, StringComparison.OrdinalIgnoreCase))
                changes.Add($"Category: \"{DisplayCategory(currentCategory)}\" to \"{DisplayCategory(selectedCategory)}\"");
            string currentSubCategory = GetSubCategories(currentCategory).Any(s => string.Equals(s, NormalizeCategory(item.SubCategory), StringComparison.OrdinalIgnoreCase))
                ? NormalizeCategory(item.SubCategory)
                : "";
            string selectedSubCategory = GetValidSubCategoryFor(selectedCategory, SubCategoryBox.Text);
            if (!string.Equals(currentSubCategory, selectedSubCategory, StringComparison.OrdinalIgnoreCase))
                changes.Add($"Sub-Category: \"{currentSubCategory}\" to \"{selectedSubCategory}\"");
            if (!TryGetSelectedDisplayDate(out DateTime date))
                changes.Add("Date: choose a date before saving");
            else if (item.DisplayDate.Date != date.Date)
                changes.Add($"Date: {item.DisplayDate:MM/dd/yyyy} to {date:MM/dd/yyyy}");
            return changes;
        }
        /// <summary>
        /// Requires a date, then copies the controls into the item and saves its metadata before
        /// writing any pending rotation. A failed rotation returns false after the metadata is
        /// already saved. UserDate is set on every save, so the date label becomes "Date Taken"
        /// afterwards. The controls are re-synced from the item at the end.
        /// </summary>
        private bool SaveMetadata(bool includeCategory)
        {
            if (!TryGetSelectedDisplayDate(out DateTime date))
            {
                OverlayDialog.Show(this, "Please choose a date before saving.", "Date required");
                DateBox.Focus();
                return false;
            }
            var item = _photos[_index];
            item.Caption = CaptionBox.Text.Trim();
            item.ManualLocation = LocationBox.Text.Trim();
            if (includeCategory)
            {
                item.Category = GetSelectedCategory();
                item.SubCategory = GetValidSubCategoryFor(item.Category, SubCategoryBox.Text);
            }
            item.UserDate = date.Date;
            _metadataManager.SavePhoto(item);
            if (_pendingRotationDegrees != 0)
            {
                if (!SaveRotationToDisk(item, _pendingRotationDegrees))
                    return false;
            }
            DiscardEditChanges();
            return true;
        }
        /// <summary>
        /// Rotates the oriented photo from disk and re-encodes it over the file. Degrees come from
        /// NormalizeDegrees on 90-degree steps, so they are 90, 180 or 270, the right angles
        /// TransformedBitmap accepts; 90 and 270 swap width and height. On success the pending
        /// rotation is cleared and the photo reloads; on failure it logs, reloads and returns
        /// false.
        /// </summary>
        private bool SaveRotationToDisk(MediaItem item, int degrees)
        {
            try
            {
                var rotated = new TransformedBitmap(ThumbnailService.LoadOrientedPhoto(item.FilePath), new RotateTransform(degrees));
                rotated.Freeze();
                var encoder = CreateEncoderFor(item.FilePath);
                if (encoder == null)
                {
                    OverlayDialog.Show(this, "This photo type cannot be rotated and saved to disk yet.", "Rotation not saved");
                    return false;
                }
                PhotoImage.Source = null;
                encoder.Frames.Add(BitmapFrame.Create(rotated));
                SaveReplacingFile(encoder, item.FilePath);
                item.DateModified = File.GetLastWriteTime(item.FilePath);
                item.Width = rotated.PixelWidth;
                item.Height = rotated.PixelHeight;
                _pendingRotationDegrees = 0;
                ApplyPendingRotation();
                LoadCurrent();
                return true;
            }
            catch (Exception ex)
            {
                _logger.Log("Photo rotation could not be saved: " + item.FilePath, ex);
                OverlayDialog.Show(this, "MelmeDor could not save the rotation to the photo file. The file may be read-only or in use.", "Rotation not saved");
                LoadCurrent();
                return false;
            }
        }

        /// <summary>
        /// Encodes into a file beside the photo and only then moves it over the photo, so a failed
        /// encode or write leaves the original untouched.
        /// </summary>
        private static void SaveReplacingFile(BitmapEncoder encoder, string filePath)
        {
            // The temporary file sits next to the photo with an added extension.
            var tempPath = filePath + ".saving";
            try
            {
                using (var fs = File.Create(tempPath))
                    encoder.Save(fs);
                // Overwrites the photo with the finished temporary file.
                File.Move(tempPath, filePath, true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, and File.Delete
                // does not throw for a missing file; after a failure this removes the partial
                // file.
                File.Delete(tempPath);
            }
        }

        /// <summary>
        /// Chooses an encoder from the extension, case-insensitively, so the rewritten file keeps
        /// its format; JPEGs are saved at quality 95. Any other extension gives null, and callers
        /// report that the change cannot be saved.
        /// </summary>
        private static BitmapEncoder? CreateEncoderFor(string filePath)
        {
            return Path.GetExtension(filePath).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = 95 },
                ".png" => new PngBitmapEncoder(),
                ".bmp" => new BmpBitmapEncoder(),
                ".gif" => new GifBitmapEncoder(),
                ".tif" or ".tiff" => new TiffBitmapEncoder(),
                _ => null
            };
        }

        /// <summary>
        /// Shows the pending angle on screen only; nothing is written to disk here.
        /// </summary>
        private void ApplyPendingRotation()
        {
            PhotoRotation.Angle = _pendingRotationDegrees;
            RotationText.Text = _pendingRotationDegrees == 0 ? "No rotation pending" : $"Pending rotation: {_pendingRotationDegrees} degrees";
        }

        /// <summary>
        /// Maps any angle into 0 to 359: -90 becomes 270 and 450 becomes 90.
        /// </summary>
        private static int NormalizeDegrees(int degrees)
        {
            degrees %= 360;
            if (degrees < 0)
                degrees += 360;
            return degrees;
        }

        /// <summary>
        /// A user's category change rebuilds the sub-category list and resets it to the
        /// placeholder; changes made by LoadCurrent are skipped.
        /// </summary>
        private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingMetadataControls)
                return;
            LoadSubCategoryBox(GetSelectedCategory());
            SubCategoryBox.SelectedItem = NoCategory;
        }
        /// <summary>
        /// With no category the sub-category box is disabled, dimmed to .45 opacity and left with
        /// only the placeholder.
        /// </summary>
        private void LoadSubCategoryBox(string category)
        {
            SubCategoryBox.ItemsSource = new[] { NoCategory }.Concat(GetSubCategories(category)).ToList();
            SubCategoryBox.IsEnabled = !string.IsNullOrWhiteSpace(category);
            SubCategoryBox.Opacity = string.IsNullOrWhiteSpace(category) ? .45 : 1;
            SubCategoryBox.ToolTip = string.IsNullOrWhiteSpace(category) ? "Choose a category before choosing a sub-category" : "Photo sub-category";
            SubCategoryBox.SelectedItem = NoCategory;
        }
        /// <summary>
        /// Sets Text as well as SelectedItem because GetPendingMetadataChanges and SaveMetadata
        /// read the sub-category from Text.
        /// </summary>
        private void SetSubCategorySelection(string category, string subCategory)
        {
            var selected = GetValidSubCategoryFor(category, subCategory);
            SubCategoryBox.SelectedItem = string.IsNullOrWhiteSpace(selected) ? NoCategory : selected;
            SubCategoryBox.Text = string.IsNullOrWhiteSpace(selected) ? NoCategory : selected;
        }
        /// <summary>
        /// Finds the category's list case-insensitively. When no key matches, FirstOrDefault yields
        /// a default pair whose Value is null, hence the fallback to an empty list. Entries are
        /// cleaned the same way as the categories.
        /// </summary>
        private List<string> GetSubCategories(string category)
        {
            if (string.IsNullOrWhiteSpace(category))
                return new List<string>();
            return (_config.PhotoSubCategories.FirstOrDefault(p => string.Equals(p.Key, category, StringComparison.OrdinalIgnoreCase)).Value ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(NormalizeCategory)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToList();
        }

        /// <summary>
        /// True only for a non-blank name present in the normalized config list, compared
        /// case-insensitively.
        /// </summary>
        private bool HasKnownCategory(string category)
        {
            category = NormalizeCategory(category);
            return !string.IsNullOrWhiteSpace(category) && _config.PhotoCategories.Any(c => string.Equals(c, category, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Falls back to the box's typed text when nothing is selected; the placeholder becomes an
        /// empty string.
        /// </summary>
        private string GetSelectedCategory()
        {
            var category = CategoryBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(category))
                category = CategoryBox.Text;
            return NormalizeCategorySelection(category ?? "");
        }

        /// <summary>
        /// Returns the normalized sub-category only if it belongs to the given category's list;
        /// blanks, the placeholder and unlisted values give an empty string.
        /// </summary>
        private string GetValidSubCategoryFor(string category, string subCategory)
        {
            subCategory = NormalizeCategory(subCategory);
            if (string.IsNullOrWhiteSpace(subCategory))
                return "";
            if (subCategory.Equals(NoCategory, StringComparison.OrdinalIgnoreCase))
                return "";
            return GetSubCategories(category).Any(s => string.Equals(s, subCategory, StringComparison.OrdinalIgnoreCase)) ? subCategory : "";
        }

        /// <summary>
        /// Rebuilds the map with one entry for each current category, even if empty, using a
        /// case-insensitive key comparer; lists for names that are no longer categories are
        /// dropped.
        /// </summary>
        private void NormalizeSubCategories()
        {
            var normalized = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var category in _config.PhotoCategories)
            {
                var existing = _config.PhotoSubCategories.FirstOrDefault(p => string.Equals(p.Key, category, StringComparison.OrdinalIgnoreCase));
                normalized[category] = (existing.Value ?? new List<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(NormalizeCategory)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s)
                    .ToList();
            }
            _config.PhotoSubCategories = normalized;
        }

        /// <summary>
        /// Only the date part is kept; no selected date returns false.
        /// </summary>
        private bool TryGetSelectedDisplayDate(out DateTime date)
        {
            if (DateBox.SelectedDate.HasValue)
            {
                date = DateBox.SelectedDate.Value.Date;
                return true;
            }
            date = default;
            return false;
        }

        /// <summary>
        /// Shows a dialog and focuses the date picker when no date is chosen.
        /// </summary>
        private bool IsDisplayDateValid()
        {
            if (TryGetSelectedDisplayDate(out _))
                return true;
            OverlayDialog.Show(this, "Please choose a date before continuing.", "Date required");
            DateBox.Focus();
            return false;
        }

        /// <summary>
        /// Returns a task that finishes when the 260 ms opacity animation completes, which lets
        /// LoadCurrent await the fade-out before swapping content.
        /// </summary>
        private Task FadeTo(double opacity)
        {
            var tcs = new TaskCompletionSource();
            var animation = new DoubleAnimation(opacity, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            animation.Completed += (_, _) => tcs.SetResult();
            PhotoImage.BeginAnimation(OpacityProperty, animation);
            return tcs.Task;
        }
        /// <summary>
        /// Trims, upper-cases the first letter and lower-cases the rest: "  sUMMER trip " becomes
        /// "Summer trip". A blank input gives an empty string.
        /// </summary>
        private static string NormalizeCategory(string category)
        {
            category = category.Trim();
            if (category.Length == 0)
                return "";
            return char.ToUpperInvariant(category[0]) + category[1..].ToLowerInvariant();
        }
        /// <summary>
        /// After normalizing, the placeholder text in any casing maps to an empty string.
        /// </summary>
        private static string NormalizeCategorySelection(string category)
        {
            category = NormalizeCategory(category);
            return category.Equals(NoCategory, StringComparison.OrdinalIgnoreCase) ? "" : category;
        }
        /// <summary>
        /// Empty categories appear as the placeholder text in the save prompt.
        /// </summary>
        private static string DisplayCategory(string category) => string.IsNullOrWhiteSpace(category) ? NoCategory : category;
        /// <summary>
        /// A device without a name is shown as "Unknown Device" on the cast button.
        /// </summary>
        private static string DisplayCastDeviceName(CastDevice device) => string.IsNullOrWhiteSpace(device.Name) ? "Unknown Device" : device.Name;
    }
}
