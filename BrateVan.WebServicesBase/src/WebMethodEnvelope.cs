/*
 * Wraps each web method call of a derived service. It logs the call, starts a timer, optionally
 * shifts DateTime parameters from the client's time zone, runs the procedure and shifts DateTime
 * results back. It then turns the value or the exception into a WebMethodResult with an HTTP-style
 * code. The shorter overloads build WebMethodParameters from a client name and NameValue pairs,
 * pass a null HttpContext when none is given, and all end in the four-argument overload.
 */
namespace BrateVan.WebServicesBase
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Web;
    using System.Web.Services;
    using BrateVan.CWrappers.MySql;
    using BrateVan.DataManager;
    using BrateVan.Utils;

    /// <summary>
    /// Summary description for WebMethodEnvelope
    /// </summary>
    public class WebMethodEnvelope : WebService
    {
        /// <summary>
        /// Single web method to process a web request using the specified procedure.
        /// </summary>
        public delegate object WebMethodProcedure(WebMethodParameters parameters);

        public WebMethodResult CallWebMethod(
            MethodBase callingProcedure,
            string client,
            NameValue[] parameters,
            WebMethodProcedure procedure)
        {
            return CallWebMethod(callingProcedure, procedure, new WebMethodParameters(client, parameters));
        }

        public WebMethodResult CallWebMethod(
            MethodBase callingProcedure,
            string client,
            NameValue[] parameters,
            WebMethodProcedure procedure,
            HttpContext context)
        {
            return CallWebMethod(callingProcedure, procedure, new WebMethodParameters(client, parameters), context);
        }

        public WebMethodResult CallWebMethod(
            MethodBase callingProcedure,
            WebMethodProcedure procedure,
            WebMethodParameters parameters)
        {
            return CallWebMethod(callingProcedure, procedure, parameters, null);
        }

        public WebMethodResult CallWebMethod(
            MethodBase callingProcedure,
            WebMethodProcedure procedure,
            WebMethodParameters parameters,
            HttpContext context)
        {
            // Parameters are logged as received, before any time shift.
            Log.writeInfo(callingProcedure, context, parameters.Parameters );
            Stopwatch stopwatch = Stopwatch.StartNew();

            // required http result codes
            // success = 200     (ok, json object is required)
            // failure = 202     (record has been modified or deleted, no object required, just message "record has been modified")
            // 
            // others according to http protocol (400 client error, 500 server error, etc )

            object obj = null;
            int httpResultCode = 200;

            int timeDifference = 0;
            // Shifting happens only when a "timezone" parameter is present; without one, neither
            // parameters nor results are changed.
            bool isNeededCompensation = GetContextTimeZone(parameters, out timeDifference);

            // Only the whole hours of the server's current offset are kept, so an offset of +05:30
            // counts as 5.
            int utcOffset = System.TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours;
            TimeZoneContext timeZoneContext = new TimeZoneContext(timeDifference, utcOffset, isNeededCompensation);

            try
            {
                SetUpThreadContext(parameters);
                // Parameter values are rewritten in place, so the procedure already sees the
                // shifted times.
                timeZoneContext.TimeCompensation(parameters);
                obj = procedure(parameters);

                if (obj != null && obj.GetType().IsArray)
                {
                    var ar = obj as Array;
                    if ((ar != null) && (ar.Length > 0))
                    {
                        object first = ar.GetValue(0);
                        // When the first element's runtime type is named OrderHistory, the context
                        // becomes (-timeDifference, 0) and results shift by -timeDifference
                        // instead of timeDifference + utcOffset. With timezone 3 and server offset
                        // 2, that is -3 hours instead of +5.
                        if (first.GetType().Name == "OrderHistory")
                        {
                            timeZoneContext = new TimeZoneContext(-timeDifference, 0, isNeededCompensation);

                        }
                    }
                }
                timeZoneContext.TimeCompensation(ref obj);
            }
            catch (SqlRecordHasNotBeenUpdatedException)
            {
                // A 202 result carries this message string in place of a result object.
                obj = "Sorry, the record has been changed by another user or process.\n Please, refresh your screen.";
                httpResultCode = 202;
            }
            catch (MySqlException e)
            {
                switch (e.ErrorCode)
                {
                    case ErrorCodes.ER_ROW_IS_REFERENCED_2:
                    case ErrorCodes.ER_NO_REFERENCED_ROW_2:
                        obj = "Sorry, cannot update or delete your record\n due to dependence on other records !";
                        httpResultCode = 202;
                        break;
                    case ErrorCodes.ER_CON_COUNT_ERROR:
                        // такой ошибки сейчас не должно быть, - но недавно была, - значит какой-то процесс не позакрывал соединения к БД
                        // трэп, превращается в 500 ошибку
                        return new WebMethodResult(callingProcedure, e, stopwatch.ElapsedMilliseconds);
                    case ErrorCodes.ER_INVALID_QUERY:          // ResultInfo-origin exception
                        obj = e.Message;
                        // Here the result code is the error code value itself rather than a fixed
                        // HTTP code.
                        httpResultCode = (int) e.ErrorCode;
                        break;
                    default:
                        // any server-side processing error handled with 400 code and universal message 
                        obj = e.Message;
                        httpResultCode = 400;
                        break;
                }
            }
            catch ( System.AccessViolationException eav )
            {
                // Logged and rethrown, so this exception leaves the wrapper as an exception
                // instead of as a WebMethodResult.
                Log.writeError( eav );
                throw eav;
            }
            catch (Exception e)
            {
                // This path and the ER_CON_COUNT_ERROR path return early, without the closing log
                // entry, with a result built from the exception.
                return new WebMethodResult(callingProcedure, e, stopwatch.ElapsedMilliseconds);
            }

            stopwatch.Stop();

            Log.writeInfo(callingProcedure, context, stopwatch.ElapsedMilliseconds, obj );
            
            WebMethodResult r = new WebMethodResult(obj, (int)stopwatch.ElapsedMilliseconds );
            // Stays 200 unless one of the 202, 400 or error-code cases above overrode it.
            r.resultCode = httpResultCode;
            return r;

        }

        /// <summary>
        /// Returns true only when TryGet finds a "timezone" entry, whose integer value becomes
        /// timeDifference; otherwise timeDifference stays 0.
        /// </summary>
        private bool GetContextTimeZone(WebMethodParameters parameters, out int timeDifference)
        {
            NameValueWrapper paramsWrapped = new NameValueWrapper(parameters.Parameters);
            bool res = false;
            timeDifference = 0;

            int result = 0;
            if (paramsWrapped.TryGet("timezone", ref result))
            {
                res = true;
                timeDifference = result;

            }
            return res;
        }

        /// <summary>
        /// сюда выносятся конкретные действия по установке контекста соединения.
        /// </summary>
        /// <param name="parameters">параметры, с которыми был вызван webmethod</param>
        protected virtual void SetUpThreadContext(WebMethodParameters parameters)
        {
        }
    }
}
