/*
 * Builds one ProfilingEventDto from an event id, a timestamp and two parallel arrays of payload
 * names and values. Every field is first looked up by name, matched case-insensitively. Fields
 * still null are then filled by position, using either the longer layout for the id, which starts
 * with an execution id, or the shorter layout when no execution id was named and the value count
 * is below the threshold EventSchemaParser.IsV2PayloadCount sets. The positional readers turn
 * values into strings, doubles, ints or booleans, using EventSchemaParser's invariant parsers when
 * the boxed type does not match. The method keeps no state between calls.
 */
using System;

namespace MelneLix.Mediator.Profiling.Telemetry
{
    public static class MediatorEventMapper
    {
        public static ProfilingEventDto Map(
            string eventName,
            int id,
            DateTime timestamp,
            string[] payloadNames,
            object[] payloadValues)
        {
            // All index checks use the length of the values array. A name whose position is past
            // the last value therefore reads as null. A null values or names array throws when it
            // is first read.
            var count = payloadValues.Length;

            // An index out of range or a null slot gives null, so positional reads past the end of
            // a short payload quietly leave fields unset.
            string GetString(int i)
            {
                if (i < 0 || i >= count || payloadValues[i] is null) return null;
                return Convert.ToString(payloadValues[i]);
            }

            // A boxed double is returned as it is. Any other type, such as a float, long or
            // string, is turned into text and parsed with the invariant culture, so "abc" becomes
            // null.
            double? GetDouble(int i)
            {
                if (i < 0 || i >= count || payloadValues[i] is null) return null;
                if (payloadValues[i] is double d0) return d0;
                return EventSchemaParser.ParseDouble(Convert.ToString(payloadValues[i]));
            }

            // A boxed bool passes through. Text such as "True" is parsed, while a numeric 1
            // becomes "1" and therefore null.
            bool? GetBool(int i)
            {
                if (i < 0 || i >= count || payloadValues[i] is null) return null;
                if (payloadValues[i] is bool b0) return b0;
                return EventSchemaParser.ParseBool(Convert.ToString(payloadValues[i]));
            }

            // Only a boxed int passes through directly. A long 7 becomes "7" and then 7, while a
            // double 2.5 becomes text that fails integer parsing and gives null.
            int? GetInt(int i)
            {
                if (i < 0 || i >= count || payloadValues[i] is null) return null;
                if (payloadValues[i] is int i0) return i0;
                return EventSchemaParser.ParseInt(Convert.ToString(payloadValues[i]));
            }

            // The first matching name wins. If that slot is null or past the end of the values,
            // null is returned and later entries with the same name are not checked. A null entry
            // in the names array never matches.
            string GetByName(string name)
            {
                for (var i = 0; i < payloadNames.Length; i++)
                {
                    if (string.Equals(payloadNames[i], name, StringComparison.OrdinalIgnoreCase))
                        return GetString(i);
                }
                return null;
            }

            // This and the next two lookups follow the same first-match rule but read through the
            // typed readers, so a named value that will not parse ends as null.
            double? GetDoubleByName(string name)
            {
                for (var i = 0; i < payloadNames.Length; i++)
                {
                    if (string.Equals(payloadNames[i], name, StringComparison.OrdinalIgnoreCase))
                        return GetDouble(i);
                }
                return null;
            }

            bool? GetBoolByName(string name)
            {
                for (var i = 0; i < payloadNames.Length; i++)
                {
                    if (string.Equals(payloadNames[i], name, StringComparison.OrdinalIgnoreCase))
                        return GetBool(i);
                }
                return null;
            }

            int? GetIntByName(string name)
            {
                for (var i = 0; i < payloadNames.Length; i++)
                {
                    if (string.Equals(payloadNames[i], name, StringComparison.OrdinalIgnoreCase))
                        return GetInt(i);
                }
                return null;
            }

            // The named values are read first, and because the positional fill below uses ??=, a
            // named value always takes precedence over a value found by position.
            string executionId = GetByName("executionId");
            string parentExecutionId = GetByName("parentExecutionId");
            string pipelineExecutionId = GetByName("pipelineExecutionId");
            string parentPipelineExecutionId = GetByName("parentPipelineExecutionId");
            string requestType = GetByName("requestType");
            string handlerType = GetByName("handlerType");
            string behaviorType = GetByName("behaviorType");
            string notificationType = GetByName("notificationType");
            string exceptionType = GetByName("exceptionType");
            double? elapsedMs = GetDoubleByName("elapsedMs");
            int? handlerCount = GetIntByName("handlerCount");
            bool? isSuccess = GetBoolByName("isSuccess");
            double? firstItemMs = GetDoubleByName("firstItemMs");
            int? itemCount = GetIntByName("itemCount");
            double? itemsPerSec = GetDoubleByName("itemsPerSec");
            double? interItemAvgMs = GetDoubleByName("interItemAvgMs");
            double? maxInterItemMs = GetDoubleByName("maxInterItemMs");
            double? producerMs = GetDoubleByName("producerMs");
            double? consumerMs = GetDoubleByName("consumerMs");
            bool? cancelled = GetBoolByName("cancelled");
            string handlerExecutionId = GetByName("handlerExecutionId");
            int? handlerIndex = GetIntByName("handlerIndex");
            double? dispatchOffsetMs = GetDoubleByName("dispatchOffsetMs");
            double? instrumentationOverheadMs = GetDoubleByName("instrumentationOverheadMs");

            // Here the layout is chosen. HandlerStop with 4 unnamed values fails the threshold and
            // uses the short layout, where elapsedMs is at index 2 and isSuccess at index 3. With
            // 6 values it uses the long layout, where elapsedMs is at 3, isSuccess at 4 and
            // pipelineExecutionId at 5. A named executionId forces the long layout whatever the
            // count.
            if (executionId != null || EventSchemaParser.IsV2PayloadCount(id, count))
            {
                // Some cases read more positions than their threshold requires. For example,
                // StreamCompleted passes at 13 values but reads up to index 14, so with 13 values
                // the trailing pipeline ids stay null unless they were named. An id with no case
                // here changes nothing.
                switch (id)
                {
                    // The threshold for HandlerStart is 3, so a 3-value payload leaves
                    // pipelineExecutionId at index 3 null.
                    case (int)EventSchemaParser.MediatorEventId.HandlerStart:
                        executionId ??= GetString(0);
                        requestType ??= GetString(1);
                        handlerType ??= GetString(2);
                        pipelineExecutionId ??= GetString(3);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.HandlerStop:
                        executionId ??= GetString(0);
                        requestType ??= GetString(1);
                        handlerType ??= GetString(2);
                        elapsedMs ??= GetDouble(3);
                        isSuccess ??= GetBool(4);
                        pipelineExecutionId ??= GetString(5);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.BehaviorStart:
                        executionId ??= GetString(0);
                        parentExecutionId ??= GetString(1);
                        requestType ??= GetString(2);
                        behaviorType ??= GetString(3);
                        pipelineExecutionId ??= GetString(4);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.BehaviorStop:
                        executionId ??= GetString(0);
                        parentExecutionId ??= GetString(1);
                        requestType ??= GetString(2);
                        behaviorType ??= GetString(3);
                        elapsedMs ??= GetDouble(4);
                        pipelineExecutionId ??= GetString(5);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.HandlerException:
                        executionId ??= GetString(0);
                        requestType ??= GetString(1);
                        handlerType ??= GetString(2);
                        exceptionType ??= GetString(3);
                        elapsedMs ??= GetDouble(4);
                        pipelineExecutionId ??= GetString(5);
                        break;
                    // This case reads seven positions, 0 to 6, although its threshold is 4. At
                    // exactly 4 values the two pipeline ids and instrumentationOverheadMs remain
                    // null.
                    case (int)EventSchemaParser.MediatorEventId.NotificationPublished:
                        executionId ??= GetString(0);
                        notificationType ??= GetString(1);
                        handlerCount ??= GetInt(2);
                        elapsedMs ??= GetDouble(3);
                        pipelineExecutionId ??= GetString(4);
                        parentPipelineExecutionId ??= GetString(5);
                        instrumentationOverheadMs ??= GetDouble(6);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.StreamCompleted:
                        executionId ??= GetString(0);
                        requestType ??= GetString(1);
                        handlerType ??= GetString(2);
                        elapsedMs ??= GetDouble(3);
                        firstItemMs ??= GetDouble(4);
                        itemCount ??= GetInt(5);
                        itemsPerSec ??= GetDouble(6);
                        interItemAvgMs ??= GetDouble(7);
                        maxInterItemMs ??= GetDouble(8);
                        producerMs ??= GetDouble(9);
                        consumerMs ??= GetDouble(10);
                        isSuccess ??= GetBool(11);
                        cancelled ??= GetBool(12);
                        pipelineExecutionId ??= GetString(13);
                        parentPipelineExecutionId ??= GetString(14);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.StreamStarted:
                        executionId ??= GetString(0);
                        requestType ??= GetString(1);
                        handlerType ??= GetString(2);
                        pipelineExecutionId ??= GetString(3);
                        parentPipelineExecutionId ??= GetString(4);
                        break;
                    // Indices 0 to 12 line up with StreamCompleted except index 2, which is
                    // behaviorType here. Indices 13 and 14 hold parentExecutionId and
                    // pipelineExecutionId rather than the two pipeline ids.
                    case (int)EventSchemaParser.MediatorEventId.StreamBehaviorCompleted:
                        executionId ??= GetString(0);
                        requestType ??= GetString(1);
                        behaviorType ??= GetString(2);
                        elapsedMs ??= GetDouble(3);
                        firstItemMs ??= GetDouble(4);
                        itemCount ??= GetInt(5);
                        itemsPerSec ??= GetDouble(6);
                        interItemAvgMs ??= GetDouble(7);
                        maxInterItemMs ??= GetDouble(8);
                        producerMs ??= GetDouble(9);
                        consumerMs ??= GetDouble(10);
                        isSuccess ??= GetBool(11);
                        cancelled ??= GetBool(12);
                        parentExecutionId ??= GetString(13);
                        pipelineExecutionId ??= GetString(14);
                        break;
                    // The order differs from the completed stream events: itemCount comes at index
                    // 3, before elapsedMs at 4, and itemsPerSec is last of the numbers at index 9.
                    case (int)EventSchemaParser.MediatorEventId.StreamProgress:
                        executionId ??= GetString(0);
                        requestType ??= GetString(1);
                        handlerType ??= GetString(2);
                        itemCount ??= GetInt(3);
                        elapsedMs ??= GetDouble(4);
                        firstItemMs ??= GetDouble(5);
                        producerMs ??= GetDouble(6);
                        consumerMs ??= GetDouble(7);
                        maxInterItemMs ??= GetDouble(8);
                        itemsPerSec ??= GetDouble(9);
                        pipelineExecutionId ??= GetString(10);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.NotificationDispatchStarted:
                        executionId ??= GetString(0);
                        notificationType ??= GetString(1);
                        handlerCount ??= GetInt(2);
                        pipelineExecutionId ??= GetString(3);
                        parentPipelineExecutionId ??= GetString(4);
                        break;
                    // The start and stop events share positions 0 to 3. From position 4 the start
                    // event holds handlerIndex and dispatchOffsetMs, and the stop event holds
                    // elapsedMs and isSuccess.
                    case (int)EventSchemaParser.MediatorEventId.NotificationHandlerStart:
                        executionId ??= GetString(0);
                        handlerExecutionId ??= GetString(1);
                        notificationType ??= GetString(2);
                        handlerType ??= GetString(3);
                        handlerIndex ??= GetInt(4);
                        dispatchOffsetMs ??= GetDouble(5);
                        pipelineExecutionId ??= GetString(6);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.NotificationHandlerStop:
                        executionId ??= GetString(0);
                        handlerExecutionId ??= GetString(1);
                        notificationType ??= GetString(2);
                        handlerType ??= GetString(3);
                        elapsedMs ??= GetDouble(4);
                        isSuccess ??= GetBool(5);
                        pipelineExecutionId ??= GetString(6);
                        break;
                }
            }
            else
            {
                // The short layouts have no execution id slot, so every field sits one index lower
                // than in the long layout. Only ids 1 to 6 have a short layout, so ids 7 to 13
                // that reach this branch keep only their named values.
                switch (id)
                {
                    case (int)EventSchemaParser.MediatorEventId.HandlerStart:
                        requestType ??= GetString(0);
                        handlerType ??= GetString(1);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.HandlerStop:
                        requestType ??= GetString(0);
                        handlerType ??= GetString(1);
                        elapsedMs ??= GetDouble(2);
                        isSuccess ??= GetBool(3);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.BehaviorStart:
                        requestType ??= GetString(0);
                        behaviorType ??= GetString(1);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.BehaviorStop:
                        requestType ??= GetString(0);
                        behaviorType ??= GetString(1);
                        elapsedMs ??= GetDouble(2);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.HandlerException:
                        requestType ??= GetString(0);
                        handlerType ??= GetString(1);
                        exceptionType ??= GetString(2);
                        elapsedMs ??= GetDouble(3);
                        break;
                    case (int)EventSchemaParser.MediatorEventId.NotificationPublished:
                        notificationType ??= GetString(0);
                        handlerCount ??= GetInt(1);
                        elapsedMs ??= GetDouble(2);
                        break;
                }
            }

            // ToUniversalTime treats an Unspecified kind as local time and leaves a Utc kind
            // unchanged. The "O" format gives a round-trip ISO 8601 string. eventName is copied
            // through without going through NormalizeEventName, and the cancelled value is stored
            // as IsCancelled.
            return new ProfilingEventDto
            {
                TimestampUtc = timestamp.ToUniversalTime().ToString("O"),
                EventName = eventName,
                ExecutionId = executionId,
                ParentExecutionId = parentExecutionId,
                PipelineExecutionId = pipelineExecutionId,
                ParentPipelineExecutionId = parentPipelineExecutionId,
                RequestType = requestType,
                HandlerType = handlerType,
                BehaviorType = behaviorType,
                NotificationType = notificationType,
                ExceptionType = exceptionType,
                ElapsedMs = elapsedMs,
                HandlerCount = handlerCount,
                IsSuccess = isSuccess,
                FirstItemMs = firstItemMs,
                ItemCount = itemCount,
                ItemsPerSec = itemsPerSec,
                InterItemAvgMs = interItemAvgMs,
                MaxInterItemMs = maxInterItemMs,
                ProducerMs = producerMs,
                ConsumerMs = consumerMs,
                IsCancelled = cancelled,
                HandlerExecutionId = handlerExecutionId,
                HandlerIndex = handlerIndex,
                DispatchOffsetMs = dispatchOffsetMs,
                InstrumentationOverheadMs = instrumentationOverheadMs,
            };
        }
    }
}
