/*
 * Builds and validates the parameters for a request that reads attributes of window handles, and
 * writes any validation failure into a shared result object. The constructor is private, so
 * ValidateRequest is the only way to obtain an instance. It parses the integer options into
 * fields, checks each requested attribute name against the known set and, when a parent handle was
 * given, confirms that handle. Each failure path records a status code and the elapsed time in the
 * results before returning an error, so a caller can hand back the results as they stand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblera.Monad;
using Oblera.Win32Channel.Win32ChannelHelper;

namespace Oblera.Win32Channel.GetHandlesAttributesHelper
{
    public class GetHandlesAttributesHelper : IRequest
    {
        /// <summary>
        /// Becomes true only after ValidateOptions has parsed every option.
        /// </summary>
        public bool valid { get; set; }
        public int pid { get; set; } = -1;
        public int limit = -1; // maximum number of results to search
        public int iterationLimit = 1000;
        public int timeoutInSec = 30; //The default value
        /// <summary>
        /// Zero means no parent handle was given, and ValidateRequest then skips the handle check.
        /// </summary>
        public int parentHandle;
        public Dictionary<string, string> options;
        public List<string> attributes;
        private GetHandlesAttributesHelper(int pid, Dictionary<string, string> options, List<string> attributes)
        {
            this.pid = pid;
            this.options = options;
            this.attributes = attributes;
        }
        /// <summary>
        /// Reads each option with the field's current value as default, so an absent key keeps the
        /// default; for example, iterationLimit stays 1000. It stops at the first option that fails
        /// to parse. Fields read before that point are already overwritten, and valid stays false.
        /// </summary>
        public Result<bool, Exception> ValidateOptions()
        {
            var iterationLimitRes = Win32ChannelHelper.Win32ChannelHelper.GetInt(this.options, "iterationLimit", this.iterationLimit);
            if (iterationLimitRes.isErr())
            {
                return Result<bool, Exception>.Err(iterationLimitRes.err());
            }
            this.iterationLimit = iterationLimitRes.unwrap();

            var timeoutInSec = Win32ChannelHelper.Win32ChannelHelper.GetInt(this.options, "timeoutInSec", this.timeoutInSec);
            if (timeoutInSec.isErr())
            {
                return Result<bool, Exception>.Err(timeoutInSec.err());
            }
            this.timeoutInSec = timeoutInSec.unwrap();

            var limit = Win32ChannelHelper.Win32ChannelHelper.GetInt(this.options, "limit", this.limit);
            if (limit.isErr())
            {
                return Result<bool, Exception>.Err(limit.err());
            }
            this.limit = limit.unwrap();


            // parentHandle has no prior value to fall back on, so an absent key gives 0.
            var parentHandle = Win32ChannelHelper.Win32ChannelHelper.GetInt(this.options, "parentHandle", 0);
            if (parentHandle.isErr())
            {
                return Result<bool, Exception>.Err(parentHandle.err());
            }
            this.parentHandle = parentHandle.unwrap();


            this.valid = true;

            return Result<bool, Exception>.Ok(this.valid);
        }

        /// <summary>
        /// Runs the checks in a fixed order: options, then attribute names, then the parent handle,
        /// and the first failure ends the call. Option and attribute failures set status 400,
        /// handle failures set 404, and every failure path stores the milliseconds elapsed since
        /// startTime.
        /// </summary>
        public static Result<GetHandlesAttributesHelper, Exception> ValidateRequest(int pid, Dictionary<string, string> options, List<string> attributes, IWindowsResult<WindowHandleWithAttributes> results, DateTime startTime)
        {
            GetHandlesAttributesHelper helper = new GetHandlesAttributesHelper(pid, options, attributes);
            Result<bool, Exception> optionsR = helper.ValidateOptions();
            if (optionsR.isErr())
            {
                results.Errors.Add(new WindowError(optionsR.err().Message, optionsR.err().StackTrace, "ValidateOptions"));
                results.StatusCode = 400;
                var time = DateTime.Now.Subtract(startTime);
                results.TotalTimeInMiliSeconds = (int)time.TotalMilliseconds;
                return Result<GetHandlesAttributesHelper, Exception>.Err(new Exception("Options validation failed"));
            }
            Result<bool, Exception> attrR = GetHandlesAttributesHelper.ValidateAttributes(helper.attributes);
            if (attrR.isErr())
            {
                results.Errors.Add(new WindowError(attrR.err().Message, attrR.err().StackTrace, "ValidateAttributes"));
                results.StatusCode = 400;
                var time = DateTime.Now.Subtract(startTime);
                results.TotalTimeInMiliSeconds = (int)time.TotalMilliseconds;
                return Result<GetHandlesAttributesHelper, Exception>.Err(new Exception("Attributes validation failed"));
            }
            if (helper.parentHandle != 0)
            {
                //Check if the handle is valid.
                var validator = Win32ChannelHelper.Win32ChannelHelper.ValidateHandle(helper.parentHandle);
                if (validator.isErr())
                {
                    results.Errors.Add(new WindowError(validator.err().Message, validator.err().StackTrace, "ValidateParentHandle"));
                    results.StatusCode = 404;
                    var time = DateTime.Now.Subtract(startTime);
                    results.TotalTimeInMiliSeconds = (int)time.TotalMilliseconds;
                    return Result<GetHandlesAttributesHelper, Exception>.Err(new Exception("ParentHandle validation failed"));
                }
                // A handle that validates without error but is not valid sets 404 without adding
                // any WindowError, unlike the error path just above.
                if (!validator.unwrap())
                {
                    results.StatusCode = 404;
                    var time = DateTime.Now.Subtract(startTime);
                    results.TotalTimeInMiliSeconds = (int)time.TotalMilliseconds;
                    return Result<GetHandlesAttributesHelper, Exception>.Err(new Exception("ParentHandle is invalid"));
                }
            }
            return Result<GetHandlesAttributesHelper, Exception>.Ok(helper);
        }

        /// <summary>
        /// An empty list passes. Otherwise the first name not in the valid set is named in the
        /// error, and names after it are not checked.
        /// </summary>
        public static Result<bool, Exception> ValidateAttributes(List<string> attributes)
        {
            var validAttributes = AttributeNames.GetValidAttributes();
            foreach (var attribute in attributes)
            {
                if (!validAttributes.Contains(attribute))
                {
                    return Result<bool, Exception>.Err(new Exception("Not a valid attribute: " + attribute));
                }
            }
            return Result<bool, Exception>.Ok(true);
        }

    }
}
