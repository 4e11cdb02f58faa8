using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace WelneVia
{
    public static class Extensions
    {
        /// <summary>
        /// Check recursively if the logical tree has errors
        /// </summary>
        /// <param name="obj">control from where to start recursion</param>
        /// <returns>true if all controls are valid, otherwise false; a collapsed control (a field the form hides) counts as valid</returns>
        public static bool IsValid(this DependencyObject obj)
        {
            // A collapsed element is skipped together with its whole subtree, so hidden fields
            // never block validation.
            if ((obj as UIElement) != null && (obj as UIElement).Visibility == Visibility.Collapsed)
                return true;

            // The dependency object is valid if it has no errors and all
            // of its children (that are dependency objects) are error-free.
            if (Validation.GetHasError(obj))
            {
                if ((obj as FrameworkElement) != null && (obj as FrameworkElement).ToolTip != null)
                {
                    // A tooltip that is not already a ToolTip is wrapped in a new one, shown below
                    // the element and closed on the next click.
                    var tip = (obj as FrameworkElement).ToolTip as ToolTip;
                    if (tip == null)
                    {
                        tip = new ToolTip
                        {
                            StaysOpen = false,
                            Content = (obj as FrameworkElement).ToolTip,
                            PlacementTarget = obj as FrameworkElement,
                            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
                        };
                    }

                    tip.IsOpen = true;
                }
            }
            // All stops at the first invalid child, so later children are not checked and their
            // tooltips are not opened.
            return !Validation.GetHasError(obj) &&
                LogicalTreeHelper.GetChildren(obj)
                .OfType<DependencyObject>()
                .All(IsValid);
        }

        /// <summary>
        /// Creates stream from string
        /// </summary>
        /// <param name="s">String from which to create the stream</param>
        /// <returns>Stream created from the string</returns>
        public static Stream GenerateStreamFromString(this string s)
        {
            MemoryStream stream = new MemoryStream();
            // The writer is not disposed, because disposing it would close the stream being
            // returned.
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            // The stream is rewound so the caller reads from the first byte and not from the end.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Check if provided string is valid e-mail address
        /// </summary>
        /// <param name="s">string to check</param>
        /// <returns>true if provided string is valid e-mail</returns>
        public static bool IsValidEmailAddress(this string s)
        {
            var regex = new Regex(@"^[\w-\.]+@([\w-]+\.)+[\w-]{2,4}$");
            return regex.IsMatch(s);
        }

        /// <summary>
        /// Checks if provided string is valid url
        /// </summary>
        /// <param name="s">String to check</param>
        /// <returns>True if provided string is valid url</returns>
        public static bool IsValidUrl(this string s)
        {
            Uri uriResult;
            bool isValid = 
                !string.IsNullOrWhiteSpace(s) 
                && Uri.TryCreate(s, UriKind.Absolute, out uriResult) 
                && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
            return isValid;
        }

        /// <summary>
        /// For handling using only Action - runs the action in background thread, shows/closes waiter and catches and returns exceptions
        /// </summary>
        /// <param name="action">Action to run</param>
        /// <param name="handleError">Indicates if exception message will be displayed - true if should be displayed, otherwise false</param>
        /// <param name="waiterPoints">Points to show waiter over the MainWindow at specified points</param>
        /// <returns>Exception or null</returns>
        public static Exception DoAsyncWithWaiter(this Action action, bool handleError = true, List<Point> waiterPoints = null)
        {
            Exception error = null;
            // When a waiter is already visible, the action runs synchronously on the calling
            // thread instead of opening a second waiter.
            if (Waiter.Instance == null || !Waiter.Instance.IsVisible)
            {
                new Thread(() =>
                {
                    try
                    {
                        action.Invoke();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        // The waiter is hidden in finally, so it closes whether the action
                        // succeeds or throws.
                        Waiter.HideWaiter();
                    }
                })
                {
                    // A background thread does not keep the process alive. The caller's culture is
                    // copied so formatting inside the action matches the UI.
                    IsBackground = true
                    ,Name = "Background Thread With Waiter"
                    ,CurrentCulture = Thread.CurrentThread.CurrentCulture
                    ,CurrentUICulture = Thread.CurrentThread.CurrentUICulture
                }.Start();
                // A null or empty point list falls back to the default waiter.
                if (waiterPoints == null || waiterPoints.Count < 1)
                    Waiter.ShowWaiter();
                else
                    Waiter.ShowWaiterInPoints(waiterPoints);
            }
            else
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }

            if (error != null & handleError)
            {
                MessageBox.Show("Error: " + error.Message + "\nDetails: " + error.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The error is returned even when handleError is false, which leaves reporting to the
            // caller.
            return error;
        }
    }
}
