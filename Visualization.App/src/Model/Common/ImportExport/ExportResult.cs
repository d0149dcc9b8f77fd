/*
 * Wraps the outcome of an export as either success or one error code with an optional exception.
 * Callers create results only through the three factories. FromSuccess builds the success case.
 * FromError refuses the success code. FromException maps a caught exception to a code and then
 * goes through FromError. WasSuccessful is derived from the code alone, so it can never disagree
 * with it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;
using System.Threading.Tasks;

namespace Visualization.App.Model.Common.ImportExport
{
    internal class ExportResult
    {
        public ExportResultCode ResultCode { get; }

        public bool WasSuccessful => ResultCode == ExportResultCode.Success;

        /// <summary>
        /// Null for every success result and for any error created without an exception.
        /// </summary>
        [MaybeNull] 
        public Exception Exception { get; }

        /// <summary>
        /// Private, so the pairing of code and exception can only be set through the factories and
        /// their checks.
        /// </summary>
        private ExportResult(ExportResultCode resultCode, Exception exception = null)
        {
            ResultCode = resultCode;
            Exception = exception;
        }

        public static ExportResult FromError(ExportResultCode errorCode, Exception exception = null)
        {
            // Guards the invariant that an error result never carries the success code, so
            // WasSuccessful is true only for results made by FromSuccess.
            if (errorCode == ExportResultCode.Success)
            {
                throw new ArgumentException("Creating an error export result with result code success is invalid!",
                    nameof(errorCode));
            }

            return new ExportResult(errorCode, exception);
        }

        public static ExportResult FromSuccess()
        {
            return new ExportResult(ExportResultCode.Success, null);
        }

        public static ExportResult FromException(Exception exception)
        {
            ExportResultCode errorCode;
            // Case order matters because a type pattern also matches subclasses.
            // FileNotFoundException, DirectoryNotFoundException and PathTooLongException derive
            // from IOException, so they must be tested before it or they would all map to IOError.
            // TaskCanceledException derives from OperationCanceledException, and both yield
            // Cancelled.
            switch (exception)
            {
                case TaskCanceledException:
                case OperationCanceledException:
                {
                    errorCode = ExportResultCode.Cancelled;
                }
                break;
                case FileNotFoundException:
                {
                    errorCode = ExportResultCode.FileNotFound;
                }
                break;
                case DirectoryNotFoundException:
                {
                    errorCode = ExportResultCode.DirectoryNotFound;
                }
                break;
                case PathTooLongException:
                {
                    errorCode = ExportResultCode.PathTooLong;
                }
                break;
                case IOException:
                {
                    errorCode = ExportResultCode.IOError;
                }
                break;
                case UnauthorizedAccessException:
                {
                    errorCode = ExportResultCode.UnauthorizedAccess;
                }
                break;
                case NotSupportedException:
                {
                    errorCode = ExportResultCode.NotSupported;
                }
                break;
                case SecurityException:
                {
                    errorCode = ExportResultCode.SecurityError;
                }
                break;
                // Any other exception type, and a null exception too, since type patterns never
                // match null, ends up as UnknownError.
                default:
                {
                    errorCode = ExportResultCode.UnknownError;
                }
                break;
            }

            return FromError(errorCode, exception);
        }
    }
}
