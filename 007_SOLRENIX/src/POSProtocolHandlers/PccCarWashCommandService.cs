/*
 * Answers a line-based car-wash protocol in which each incoming message carries a two-digit
 * car-wash number at characters 2–3, and each reply is a NAK, an ACK or a fixed-width data string.
 * A request names an operation plus a JSON object. It is acknowledged at once and then run on a
 * worker task against the target that resolveTarget returns for that number. Progress for each
 * number lives in a dictionary guarded by one lock and moves from 1 (running) to 2 (succeeded) or
 * 3 (failed). The expected order is request, poll the operation status until it reaches 2 or 3,
 * then read data, which returns the stored JSON result and clears the entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLRENIX.CarWashSides;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SOLRENIX.POSProtocolHandlers
{
    /// <summary>
    /// Reply to one incoming message; Payload is filled only for the Payload kind and stays empty
    /// for NAK and ACK.
    /// </summary>
    internal sealed class PccCarWashReply
    {
        public PccCarWashReplyKind Kind { get; init; }

        public string Payload { get; init; } = string.Empty;

        public static PccCarWashReply Nak()
        {
            return new PccCarWashReply { Kind = PccCarWashReplyKind.Nak };
        }

        public static PccCarWashReply Ack()
        {
            return new PccCarWashReply { Kind = PccCarWashReplyKind.Ack };
        }

        public static PccCarWashReply Data(string payload)
        {
            return new PccCarWashReply { Kind = PccCarWashReplyKind.Payload, Payload = payload };
        }
    }

    /// <summary>
    /// Outcome of one operation, serialized to JSON by HandleReadData; Data holds whatever object
    /// the target attached and stays null where none is set, as on the exception path.
    /// </summary>
    internal sealed class PccCarWashOperationResult
    {
        public string SchemaVersion { get; init; } = PccCarWashCommandService.SchemaVersion;

        public string Operation { get; init; } = string.Empty;

        public bool Success { get; init; }

        public string Message { get; init; } = string.Empty;

        public object Data { get; init; }
    }

    internal sealed class PccCarWashCommandService
    {
        public const string SchemaVersion = "1.0";
        /// <summary>
        /// Camel-case property names, with non-ASCII characters written as escape sequences so the
        /// JSON sent back stays ASCII like the requests.
        /// </summary>
        private static readonly JsonSerializerSettings ResultJsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
        };
        /// <summary>
        /// Maps a car-wash number to its target; a null return makes every handler reply NAK for
        /// that number.
        /// </summary>
        private readonly Func<int, IPccCarWashTarget> resolveTarget;
        private readonly object operationLock = new object();
        /// <summary>
        /// One entry per car-wash number: Status 1 is running, 2 succeeded and 3 failed, and a
        /// missing entry reads as 0.
        /// </summary>
        private readonly Dictionary<int, OperationState> operations = new Dictionary<int, OperationState>();

        private sealed class OperationState
        {
            public int Status { get; init; }

            public PccCarWashOperationResult Result { get; init; }

            public string Operation { get; init; } = string.Empty;
        }

        public PccCarWashCommandService(Func<int, IPccCarWashTarget> resolveTarget)
        {
            this.resolveTarget = resolveTarget;
        }

        /// <summary>
        /// Reports reachability: for number 5, Online gives "05000000", and any other status or a
        /// failed query gives "05000002".
        /// </summary>
        public PccCarWashReply HandleStatus(string message)
        {
            if (!TryReadCarWashId(message, out int id) || resolveTarget(id) is not {} target)
                return PccCarWashReply.Nak();
            var status = target.GetStatus();
            string code = status.Success && status.Status == SOLRENIX.Enums.CarWashCommonStatus.Online ? "00" : "02";
            return PccCarWashReply.Data(id.ToString("D2", CultureInfo.InvariantCulture) + "0000" + code);
        }

        /// <summary>
        /// Replies with the number followed by the state digit, e.g. "071" while car wash 7 runs an
        /// operation, or "070" when nothing is pending or the result was already read.
        /// </summary>
        public PccCarWashReply HandleOperationStatus(string message)
        {
            if (!TryReadCarWashId(message, out int id) || resolveTarget(id) == null)
                return PccCarWashReply.Nak();
            int status = 0;
            lock (operationLock)
            {
                if (operations.TryGetValue(id, out var state))
                    status = state.Status;
            }
            return PccCarWashReply.Data(id.ToString("D2", CultureInfo.InvariantCulture)
                + status.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Expects the operation and its JSON after the four-character header, e.g. header +
        /// "get-code|{...}"; the name is normalized to GET_CODE before it is validated.
        /// </summary>
        public PccCarWashReply HandleInformationRequest(string message)
        {
            if (!TryReadCarWashId(message, out int id) || message.Length < 5 ||
                resolveTarget(id) is not {} target)
                return PccCarWashReply.Nak();
            string requestPayload = message.Substring(4);
            int separator = requestPayload.IndexOf('|');
            // A missing bar (-1) and an empty name (bar at 0) are both rejected.
            if (separator < 1) return PccCarWashReply.Nak();
            string operation = NormalizeOperation(requestPayload.Substring(0, separator));
            string requestData = requestPayload.Substring(separator + 1);
            // The printable-ASCII check covers the name and the JSON together, so non-ASCII text
            // must arrive already escaped inside the JSON.
            if (!IsKnownOperation(operation) || !IsWireSafeAscii(requestPayload) ||
                !IsJsonObject(requestData))
                return PccCarWashReply.Nak();
            // The check and the write share one lock, so two requests for the same number cannot
            // both start; a finished but unread result is overwritten here.
            lock (operationLock)
            {
                if (operations.TryGetValue(id, out var current) && current.Status == 1)
                    return PccCarWashReply.Nak();
                operations[id] = new OperationState { Status = 1, Operation = operation };
            }
            // Not awaited, so the ACK goes out at once; the outcome can only be seen through the
            // status and read-data handlers.
            _ = System.Threading.Tasks.Task.Run(() =>
                ExecuteOperation(id, target, operation, requestData));
            return PccCarWashReply.Ack();
        }

        /// <summary>
        /// Reply layout is a two-digit number, a two-digit name length, the protocol name, a
        /// four-digit JSON length and the JSON; e.g. number 3, a four-letter name and 120
        /// characters of JSON give "03" + "04" + name + "0120" + JSON.
        /// </summary>
        public PccCarWashReply HandleReadData(string message)
        {
            if (!TryReadCarWashId(message, out int id) ||
                resolveTarget(id) is not {} target)
                return PccCarWashReply.Nak();
            PccCarWashOperationResult result;
            lock (operationLock)
            {
                // NAK while nothing ran, while the operation is still running (status 1), or when
                // no result is stored.
                if (!operations.TryGetValue(id, out var state) || state.Status < 2 || state.Result == null)
                    return PccCarWashReply.Nak();
                result = state.Result;
            }
            string resultJson = JsonConvert.SerializeObject(result, ResultJsonSettings);
            string protocol = target.ProtocolName;
            // The length fields are two and four digits wide, so longer values cannot be encoded;
            // the result then stays stored.
            if (protocol.Length > 99 || resultJson.Length > 9999)
                return PccCarWashReply.Nak();
            lock (operationLock)
            {
                // A new operation may have replaced the entry since the first lock, so only the
                // exact result just serialized is removed; a second read of the same number then
                // gets NAK.
                if (operations.TryGetValue(id, out var state) && ReferenceEquals(state.Result, result))
                    operations.Remove(id);
            }
            return PccCarWashReply.Data(
                id.ToString("D2", CultureInfo.InvariantCulture)
                + protocol.Length.ToString("D2", CultureInfo.InvariantCulture)
                + protocol
                + resultJson.Length.ToString("D4", CultureInfo.InvariantCulture)
                + resultJson);
        }

        /// <summary>
        /// Worker-task body: any exception from the target becomes a failed result carrying the
        /// exception message, so a throw never leaves the entry at status 1.
        /// </summary>
        private void ExecuteOperation(int id, IPccCarWashTarget target, string operation,
            string requestData)
        {
            PccCarWashOperationResult result;
            try
            {
                result = target.Execute(operation, requestData);
            }
            catch (Exception exception)
            {
                result = new PccCarWashOperationResult
                {
                    Success = false,
                    Operation = operation,
                    Message = exception.Message
                };
            }
            lock (operationLock)
            {
                // Replaces the running marker set by HandleInformationRequest.
                operations[id] = new OperationState
                {
                    Status = result.Success ? 2 : 3,
                    Operation = operation,
                    Result = result
                };
            }
        }

        /// <summary>
        /// Reads characters 2 and 3 as the number; NumberStyles.None allows digits only, so "+1" or
        /// " 1" fail, and values outside 0–32 are refused.
        /// </summary>
        private static bool TryReadCarWashId(string message, out int id)
        {
            id = 0;
            return message.Length >= 4 &&
                   int.TryParse(message.Substring(2, 2), NumberStyles.None,
                       CultureInfo.InvariantCulture, out id) &&
                   id >= 0 && id <= 32;
        }

        /// <summary>
        /// Trims, turns hyphens into underscores and uppercases, so " get-code " becomes GET_CODE;
        /// the digits 0–5 are shorthand for six of the names, and anything else passes through for
        /// IsKnownOperation to judge.
        /// </summary>
        private static string NormalizeOperation(string operation)
        {
            string value = (operation ?? string.Empty).Trim()
                .Replace('-', '_').ToUpperInvariant();
            switch (value)
            {
                case "0": return "GET_CODE";
                case "1": return "SET_PRICES";
                case "2": return "CHECK_CODE";
                case "3": return "CANCEL_CODE";
                case "4": return "GET_REPORT";
                case "5": return "GET_PRICES";
                default: return value;
            }
        }

        private static bool IsKnownOperation(string operation)
        {
            switch (operation)
            {
                case "CAPABILITIES":
                case "START":
                case "GET_STATUS":
                case "CHECK_CODE":
                case "GET_PRICES":
                case "SET_PRICES":
                case "GET_REPORT":
                case "GET_CODE":
                case "CANCEL_CODE":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Allows printable ASCII only, from space (32) to tilde (126), so tabs and line breaks
        /// fail.
        /// </summary>
        private static bool IsWireSafeAscii(string value)
        {
            return value.All(character => character >= 32 && character <= 126);
        }

        /// <summary>
        /// A parse error reported as JsonException and a null result both count as not being an
        /// object.
        /// </summary>
        private static bool IsJsonObject(string value)
        {
            try { return JsonConvert.DeserializeObject<JObject>(value) != null; }
            catch (JsonException) { return false; }
        }
    }
}
