/*
 * Collects log-backed messages from an update step and derives its overall outcome from them. Each
 * Info, NoNeedToUpdate or Fail call writes to the logger and then appends a ResultMessage through
 * AddMessage, which also sets sticky flags. Once a flag is set it is never cleared. IsSuccessful,
 * HasFatalFailure and UpdateResult read only those flags, and ErrorCodes and AllMessages read the
 * stored list. Results from sub-steps are merged with CombineWith, so one failure anywhere marks
 * the combined result as failed. ReturnResult<T> adds a payload for calls that also return data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;

namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model
{
    public class ReturnResult
    {
        private readonly ILogger log = LogFactory.GetLogger(typeof(ReturnResult));
        /// <summary>
        /// Kept in insertion order, so AllMessages reports messages in the order they were added.
        /// </summary>
        private List<ResultMessage> messages;
        /// <summary>
        /// Set when any Fail message is added. It takes precedence over isNoNeedToUpdate in
        /// UpdateResult.
        /// </summary>
        private bool isFail;
        /// <summary>
        /// Set when a NoNeedToUpdate message is added. It makes IsSuccessful false even though the
        /// outcome is not a failure.
        /// </summary>
        private bool isNoNeedToUpdate;

        public ReturnResult()
        {
            messages = new List<ResultMessage>();
        }

        public static ReturnResult Succeeded()
        {
            return new ReturnResult();
        }

        /// <summary>
        /// Builds a result that already holds one Fail message, with the message formatted using
        /// the invariant culture.
        /// </summary>
        public static ReturnResult Failed(UpdateErrorCode errorCode, string message, params object[] args)
        {
            var result = new ReturnResult();
            result.FailFormat(errorCode, message, args);
            return result;
        }

        public bool IsSuccessful
        {
            // False both for a failure and for an update that turned out to be unnecessary, so
            // callers continue only when neither message kind was added.
            get { return ! isFail && ! isNoNeedToUpdate ; }
        }

        public bool HasFatalFailure
        {
            get { return isFail; }
        }

        // Compute update result based on return result
        public UpdateResult UpdateResult
        {
            // Maps the flags in priority order. Fail gives Failed; NoNeedToUpdate alone gives
            // Succeeded, since a skipped update counts as success; with only Info messages or none
            // at all the update is still InProgress.
            get { 
                if(isFail) {
                    return UpdateResult.Failed;
                }
                else if(isNoNeedToUpdate) {
                    return UpdateResult.Succeeded;
                }

                return UpdateResult.InProgress;
            }
        }

        public void AddMessage(string message, MessageType type, UpdateErrorCode? errorCode = null)
        {
            AddMessage(new ResultMessage { Message = message, Type = type, ErrorCode = errorCode});
        }

        /// <summary>
        /// Every message path ends here, which keeps the flags in step with the list. Info messages
        /// set no flag.
        /// </summary>
        public void AddMessage(ResultMessage message)
        {
            messages.Add(message);
            if (message.Type == MessageType.Fail)
            {
                this.isFail = true;
            }
            else if(message.Type == MessageType.NoNeedToUpdate)
            {
                this.isNoNeedToUpdate = true;
            }
        }

        public void Fail(string message)
        {
            Fail(null, message);
        }

        public void FailFormat(string message, params object[] args)
        {
            Fail(null, String.Format(CultureInfo.InvariantCulture, message, args));
        }

        public void Fail(UpdateErrorCode? errorCode, string message)
        {
            log.ErrorFormat(message);
            AddMessage(message, MessageType.Fail, errorCode);
        }

        public void FailFormat(UpdateErrorCode? errorCode, string message, params object[] args)
        {
            Fail(errorCode, String.Format(CultureInfo.InvariantCulture, message, args));
        }

        /// <summary>
        /// Appends the exception's type and message to the formatted text. For example, "Download
        /// failed" with a timeout exception becomes "Download failed,
        /// ErrorType=System.TimeoutException, ErrorMessage=...".
        /// </summary>
        public void FailFormat(UpdateErrorCode? errorCode, Exception ex, string errorMessage, params object[] args)
        {
            errorMessage = String.Format(CultureInfo.InvariantCulture, errorMessage, args);
            errorMessage = String.Format("{0}, ErrorType={1}, ErrorMessage={2}", errorMessage, ex.GetType(), ex.Message);

            Fail(errorCode, errorMessage);
        }

        /// <summary>
        /// Records only an Info message, so it does not by itself mark the result as failed.
        /// </summary>
        public void UpdateFailedWithNoRollBack()
        {
            this.InfoFormat("Update failed, no rollback needed");
        }

        public void Info(string message)
        {
            log.InfoFormat(message);
            AddMessage(message, MessageType.Info);
        }

        public void InfoFormat(string message, params object[] args)
        {
            Info(String.Format(CultureInfo.InvariantCulture, message, args));
        }

        public void NoNeedToUpdate(string message)
        {
            log.InfoFormat(message);
            AddMessage(message, MessageType.NoNeedToUpdate);
        }

        public void NoNeedToUpdateFormat(string message, params object[] args)
        {
            NoNeedToUpdate(String.Format(CultureInfo.InvariantCulture, message, args));
        }

        /// <summary>
        /// Re-adds each message through AddMessage so the source's Fail or NoNeedToUpdate flags
        /// carry over. It returns this, so calls can be chained, and the source is left unchanged.
        /// </summary>
        public ReturnResult CombineWith(ReturnResult from)
        {
            Guard.AgainstNull(from);
            foreach (var message in from.messages)
            {
                AddMessage(message);
            }

            return this;
        }

        public IEnumerable<UpdateErrorCode> ErrorCodes
        {
            get
            {
                // Yields codes only from Fail messages that carry one. Info and NoNeedToUpdate
                // entries and code-less failures are skipped, so the sequence can be empty even
                // when HasFatalFailure is true.
                return this.messages.Where(m => m.Type == MessageType.Fail && m.ErrorCode != null).Select(m => m.ErrorCode.Value);
            }
        }

        /// <summary>
        /// Puts initialMessage first with no separator, then each message followed by
        /// Environment.NewLine. For example, "Result: " with messages "a" and "b" gives "Result: a"
        /// + newline + "b" + newline. With no messages and no initial text it returns an empty
        /// string.
        /// </summary>
        public string AllMessages(string initialMessage = null)
        {
            var logMessagesInOrder = messages.Select(message => message);
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(initialMessage))
            {
                sb.Append(initialMessage);
            }
            foreach (var message in logMessagesInOrder)
            {
                sb.Append(message.Message).Append(Environment.NewLine);
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            return this.AllMessages();
        }
    }

    /// <summary>
    /// Adds a payload that callers read next to the messages, as DownloadAndValidateManifest does
    /// with the parsed manifest.
    /// </summary>
    public class ReturnResult<T> : ReturnResult
    {
        public T Data { get; set; }
    }
}
