/*
 * Carries an operation's outcome, meaning its success flag, messages, raw output text and result
 * type, and renders it as the text printed to the user.
 */
using PrilaRen.Drivers.Helpers;
using System;
using System.Collections.Generic;
using System.Net;

namespace PrilaRen.Drivers.Logic
{
    public class Result
    {
        public const string StatusOK = "ok";
        public const string StatusError = "error";

        public string StatusDescription
        {
            get;
            private set;
        }
        public string OutputString
        {
            get;
            set;
        }

        public Result(HttpWebResponse response = null)
        {
            if (response != null)
            {
                // Only the status description is kept from the response.
                StatusDescription = response.StatusDescription;
            }

            Messages = new List<string>();
        }

        public Result(List<string> messages)
        {
            // Uses the caller's list itself, so a null argument leaves Messages null.
            Messages = messages;
        }

        public List<string> Messages { get; set; }
        public bool Success { get; set; }
        public ResultType ResultType { get; set; }

        public string GetResultType(string extension = "")
        {
            switch (ResultType)
            {
                case ResultType.none:
                    // No file name for none; otherwise the type name plus extension, e.g. invoice
                    // with ".xml" gives invoice.xml.
                    return null;

                default:
                    return ResultType.ToString() + extension;
            }
        }

        public string OutputResult()
        {
            string output = null;

            if (Success)
            {
                // Success prints only "ok" and drops the messages; failure prints "error" and then
                // each message on its own line, e.g. messages a and b give error, a, b, each
                // followed by a newline.
                output = StatusOK;
            }
            else
            {
                output = StatusError + Environment.NewLine;

                foreach (var item in Messages)
                {
                    output += item + Environment.NewLine;
                }
            }

            return output;
        }
    }
}
