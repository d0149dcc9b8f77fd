using System.Windows;
using System.IO;
using System;
using System.Text;

using Logging;

namespace Visualization.App.View.Helper.DragDrop
{
    /// <summary>
    /// Helper class to enable drag and drop behaviors for a visual element that is required to work as target for dragndrop of files from windows explorer
    /// In general given the element C# behind code, used to add following XAML code as file drop target:
    // <Control x:Name="DropTarget"
    //           AllowDrop="True"
    //           DragDrop.Drop="{Binding ElementName=DropTarget, Path=FileDragDropTarget.OnFileDrop}"
    //           util:FileDragDropHelper.IsFileDragDropEnabled="True"
    //           util:FileDragDropHelper.FileDragDropTarget="{Binding ElementName=DropTarget}" />
    /// </summary>
    public static class FileDragDropHelper
    {
        #region Dependency Poperties

        public static readonly DependencyProperty IsFileDragDropEnabledProperty =
            DependencyProperty.RegisterAttached("IsFileDragDropEnabled", typeof(bool), typeof(FileDragDropHelper), new PropertyMetadata(new PropertyChangedCallback(OnFileDragDropEnabled)));

        public static bool GetIsFileDragDropEnabled(DependencyObject obj)
        {
            // A null object reads as disabled instead of throwing.
            if (obj == null)
                return false;

            return (bool)obj.GetValue(IsFileDragDropEnabledProperty);
        }

        public static void SetIsFileDragDropEnabled(DependencyObject obj, bool value)
        {
            obj?.SetValue(IsFileDragDropEnabledProperty, value);
        }

        // Using a DependencyProperty as the backing store for FileDragDropTarget.  This enables animation, styling, binding, etc...

        public static readonly DependencyProperty FileDragDropTargetProperty =
            DependencyProperty.RegisterAttached("FileDragDropTarget", typeof(object), typeof(FileDragDropHelper));

        public static object GetFileDragDropTarget(DependencyObject obj)
        {
            if (obj == null)
                return null;

            return obj.GetValue(FileDragDropTargetProperty);
        }

        public static void SetFileDragDropTarget(DependencyObject obj, object value)
        {
            obj?.SetValue(FileDragDropTargetProperty, value);
        }

        private static void OnFileDragDropEnabled(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == e.OldValue)
                return;

            // Only a UIElement can raise Drop, so other objects are ignored without error.
            if (d is UIElement element)
            {
                // Detached first, so enabling twice subscribes once and disabling unsubscribes.
                element.Drop -= OnDrop;
                if (Equals(e.NewValue, true))
                    element.Drop += OnDrop;
            }

        }
        #endregion

        #region Private Methods

        private static void OnDrop(object sender, DragEventArgs dragEventArgs)
        {
            DependencyObject? originalSource = sender as DependencyObject;
            if (originalSource == null)
                return;

            // The target is read from the element the handler was attached to, so the attached
            // property must be set on that same element.
            var target = originalSource.GetValue(FileDragDropTargetProperty) as IFileDragDropTarget;
            if (target != null)
            {
                // A file list from the file explorer takes precedence. The mail path is only tried
                // when no file list is present.
                if (dragEventArgs.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                {
                    target.OnFileDrop((string[])dragEventArgs.Data.GetData(System.Windows.DataFormats.FileDrop));
                }
                // No files were dragged, try outlook files
                else if (dragEventArgs.Data.GetDataPresent("FileGroupDescriptor") && TryDragDropFileFromOutlook(dragEventArgs, out string outlookTempFilePath))
                {
                    // A dragged mail is handed over as a one-element array holding the path of its
                    // temporary copy.
                    target.OnFileDrop(new string[] { outlookTempFilePath });
                }
            }
            else
            {
                // Every element with drag and drop enabled must also have FileDragDropTarget set
                // to an IFileDragDropTarget; otherwise each drop on it throws from inside the Drop
                // event.
                throw new Exception("FileDragDropTarget object must be of type IFileDragDropTarget");
            }
        }

        /// <summary>
        /// Takes .eml or .msg files dragged from an email client and temporarily saves the file to a supported format.
        /// </summary>
        private static bool TryDragDropFileFromOutlook(DragEventArgs e, out string tempFilePath)
        {
            Logger.Default().Debug($"[FileDragDropHelper.TryDragDropFileFromOutlook]");
            // The out path stays null on every return of false.
            tempFilePath = null;

            try
            {
                // outlook files can have one of two file descriptors (which can be used to access the content type, and display name of file)
                // 1) FileGroupDescriptor      --> description of a single file (this is just MetaData)

                // -------------- EXTRACT FILE NAME BEFORE FILE CONTENT (for Email content must be saved inside data stream) ----------------------
                Stream? fileNameContent = (Stream)e.Data.GetData("FileGroupDescriptor");
                if (fileNameContent == null)
                {
                    Logger.Default().Error($"[FileDragDropHelper.TryDragDropFileFromOutlook] Null file group descriptor stream.");
                    return false;
                }

                // The descriptor is read into a fixed 512-byte buffer and anything beyond that is
                // never read. The loop also ends once the buffer is full, because Read with a
                // count of zero returns 0.
                byte[] filebytes = new byte[512];
                int bytesRead = 0;
                int bytesReadChunk;

                // read the file group descriptor from the stream
                while ((bytesReadChunk = fileNameContent.Read(filebytes, bytesRead, filebytes.Length - bytesRead)) != 0)
                {
                    bytesRead += bytesReadChunk;
                }

                // Now extract the file name and close the stream
                StringBuilder filename = new StringBuilder("");

                // start with an index of 76 - which points at the file name
                for (int index = 76; filebytes[index] != 0; index++)
                {
                    // Each byte becomes one char, and the name ends at the first zero byte. With
                    // no zero byte in the buffer the index runs past 512 and throws, which the
                    // catch below turns into a false return.
                    filename.Append(Convert.ToChar(filebytes[index]));
                }

                // close the stream
                fileNameContent.Close();

                // ----------------- EXTRACT FILE CONTENT AFTER FILE NAME (for Email content must be saved inside data stream) ------------------
                // Determine the file path for dumping the outlook content into  (determine temp directory)
                string tempFileDirectoryPath = DirectoryUtil.GetTemporaryFileDirectory();
                if (tempFileDirectoryPath == null)
                {
                    Logger.Default().Error($"[FileDragDropHelper.TryDragDropFileFromOutlook] Failed to get temporary file directory.");
                    return false;
                }

                // Try to create the temp directory
                if (!Directory.Exists(tempFileDirectoryPath))
                {
                    bool permissionsResult = false;
                    // The creation result is not checked here. If the directory still does not
                    // exist, the FileStream constructor below throws and the method returns false.
                    DirectoryUtil.TryCreateDirectoryWithPermissions(tempFileDirectoryPath, ref permissionsResult);
                }

                // only the plain file name part of the descriptor is used, so the file stays inside the temp directory
                string fileName = System.IO.Path.GetFileName(filename.ToString());
                if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                {
                    Logger.Default().Error($"[FileDragDropHelper.TryDragDropFileFromOutlook] Invalid file name in file group descriptor.");
                    return false;
                }

                string filePath = System.IO.Path.Combine(tempFileDirectoryPath, fileName);

                // Now read the data from the outlook stream
                MemoryStream? fileStream = (MemoryStream)e.Data.GetData("FileContents", true); // true for auto-convert
                // If the data is not a MemoryStream, the cast throws and the catch returns false.
                if (fileStream == null)
                {
                    Logger.Default().Error($"[FileDragDropHelper.TryDragDropFileFromOutlook] Null file content stream.");
                    return false;
                }

                byte[] fileBytes = new byte[fileStream.Length];
                // The position is rewound so the whole content is copied even if the stream was
                // read before.
                fileStream.Position = 0;
                bytesRead = 0;

                while ((bytesReadChunk = fileStream.Read(fileBytes, bytesRead, fileBytes.Length - bytesRead)) != 0)
                {
                    bytesRead += bytesReadChunk;
                }

                // and save it out as a file
                using (FileStream outputFileStream = new FileStream(filePath, FileMode.Create))
                {
                    // FileMode.Create overwrites an earlier copy with the same name, so repeated
                    // drops of the same mail reuse one path.
                    outputFileStream.Write(fileBytes, 0, fileBytes.Length);
                    outputFileStream.Flush();
                    outputFileStream.Close();

                    if (File.Exists(filePath))
                    {
                        // Save in temporary file store the file path and return confirming to save with temp file system
                        tempFilePath = filePath;
                        return true;
                    }
                    else
                    {
                        Logger.Default().Error($"[FileDragDropHelper.TryDragDropFileFromOutlook] Dropped file was not saved as temporary file.");
                    }
                }
            }
            catch (Exception fileSaveException)
            {
                Logger.Default().Error($"[FileDragDropHelper.TryDragDropFileFromOutlook] Failed to save temporary file.", fileSaveException);
            }

            return false;
        }
        #endregion
    }
}
