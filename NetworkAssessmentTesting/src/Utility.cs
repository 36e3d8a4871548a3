/*
 * Flattens an exception chain into one line of space-separated messages. A recursive walk expands
 * each AggregateException into its inner exceptions. Any other exception adds its own message and
 * then follows its InnerException.
 */
using System;
using System.Collections.Generic;

namespace NetworkAssessment.Model
{
    public static class Utility
    {
        /// <summary>
        /// Joins the messages of the exception and of all its inner exceptions on one line.
        /// </summary>
        public static string FlattenExceptionMessages(Exception exception)
        {
            var messages = new List<string>();
            AddMessages(exception, messages);
            return string.Join(" ", messages);
        }

        private static void AddMessages(Exception exception, List<string> messages)
        {
            var aggregate = exception as AggregateException;
            // An aggregate adds none of its own message text. Its InnerException is the first
            // entry of InnerExceptions, so following it as well would repeat that message.
            if (aggregate != null)
            {
                foreach (var inner in aggregate.InnerExceptions)
                    AddMessages(inner, messages);
                return;
            }

            // Only Environment.NewLine sequences are replaced, so on Windows a lone "\n" inside a
            // message stays.
            messages.Add(exception.Message.Replace(Environment.NewLine, " "));
            if (exception.InnerException != null)
                AddMessages(exception.InnerException, messages);
        }
    }
}
