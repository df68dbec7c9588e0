/*
 * Analytics contract in which the first Log overload defaults to a screen_view event whose value
 * goes under screen_name; exceptions are logged separately.
 */
using System;
using System.Collections.Generic;

namespace MideVik.Services
{
    public interface IFirebaseAnalyticsService
    {
        void Log(string value, string eventName = "screen_view", string paramName = "screen_name");
        void Log(string eventName, IDictionary<string, string> parameters);
        void LogException(Exception ex);
    }

}
