/*
 * Adapts one car-wash model object to the command service by mapping each operation name to a call
 * on it and wrapping the reply in a PccCarWashOperationResult. Request fields are pulled from the
 * JSON text by small readers that default missing values to 0, an empty string or an empty list
 * rather than failing. Query calls pass the model's own Success and Message through and attach the
 * whole result object as Data. Boolean calls get a fixed message pair and a success object
 * instead. Exceptions not caught here reach the caller, and the command service turns them into
 * failed results.
 */
using System;
using System.Collections.Generic;
using SOLRENIX.CarWashSides;
using SOLRENIX.Models.CarWash;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLRENIX.POSProtocolHandlers
{
    internal sealed class PccCarWashTarget : IPccCarWashTarget
    {
        private readonly SOLRENIX.Models.CarWash.CarWash carWash;

        public PccCarWashTarget(SOLRENIX.Models.CarWash.CarWash carWash)
        {
            this.carWash = carWash;
        }

        public int Id => carWash.ID;

        /// <summary>
        /// Text of the model's protocol enum value; HandleReadData puts it into the reply and
        /// refuses names longer than 99 characters.
        /// </summary>
        public string ProtocolName => carWash.Protocol.ToString();

        public CarWashStatusResult GetStatus()
        {
            return carWash.GetStatus();
        }

        /// <summary>
        /// Dispatches on the exact uppercase name without consulting the capability flags, so an
        /// operation missing from the CAPABILITIES list is still attempted on the model.
        /// </summary>
        public PccCarWashOperationResult Execute(string operation, string requestData)
        {
            // The detected model falls back to the configured one, and a null Side means no
            // capability flags, so only CAPABILITIES and START are listed.
            if (operation == "CAPABILITIES")
                return Success(operation, new
                {
                    package = "PCC Car Wash JSON",
                    schemaVersion = PccCarWashCommandService.SchemaVersion,
                    encoding = "US-ASCII",
                    carWashId = carWash.ID,
                    driverProtocol = ProtocolName,
                    model = carWash.DetectedModel ?? carWash.Model,
                    manufacturer = carWash.DetectedManufacturer ?? string.Empty,
                    software = carWash.DetectedSoftware ?? string.Empty,
                    operations = GetSupportedOperations(carWash.Side?.Capabilities
                        ?? SOLRENIX.Enums.CarWashCapabilities.None)
                }, "Car-wash capabilities loaded.");
            if (operation == "START")
            {
                bool success = carWash.Start();
                return BooleanResult(operation, success, "Car wash started.",
                    "Car wash did not start.");
            }
            if (operation == "GET_STATUS")
            {
                var status = carWash.GetStatus();
                return new PccCarWashOperationResult
                {
                    Success = status.Success,
                    Operation = operation,
                    Data = status,
                    Message = status.Message
                };
            }
            if (operation == "GET_CODE")
            {
                // A missing programNumber becomes 0 and a missing options list becomes empty.
                var request = ReadObject(requestData);
                int program = ReadInt(request, "programNumber");
                var options = ReadIntList(request, "options");
                var result = carWash.GetCode(program, options);
                return new PccCarWashOperationResult
                {
                    Success = result.Success,
                    Operation = operation,
                    Data = result,
                    Message = result.Message
                };
            }
            if (operation == "CHECK_CODE")
            {
                // Takes "code" from a JSON object, or the trimmed raw text when the text is not
                // JSON; a missing property gives an empty string.
                string code = ReadStringValue(requestData, "code");
                var result = carWash.CheckCode(code);
                return new PccCarWashOperationResult
                {
                    Success = result.Success,
                    Operation = operation,
                    Data = result,
                    Message = result.Message
                };
            }
            if (operation == "CANCEL_CODE")
            {
                bool success = carWash.CancelCode(ReadStringValue(requestData, "code"));
                return BooleanResult(operation, success, "Car-wash code canceled.",
                    "Car-wash code was not canceled.");
            }
            if (operation == "GET_PRICES")
            {
                var prices = carWash.GetPrices();
                return new PccCarWashOperationResult
                {
                    Success = prices.Success,
                    Operation = operation,
                    Data = prices,
                    Message = prices.Message
                };
            }
            if (operation == "SET_PRICES")
            {
                var prices = ReadPrices(requestData);
                // A null price list fails the operation without calling SetPrices.
                bool success = prices != null && carWash.SetPrices(prices);
                return BooleanResult(operation, success, "Car-wash prices updated.",
                    "This car-wash controller did not update its prices.");
            }
            if (operation == "GET_REPORT")
            {
                var report = carWash.GetReport();
                return new PccCarWashOperationResult
                {
                    Success = report.Success,
                    Operation = operation,
                    Data = report,
                    Message = report.Message
                };
            }
            // All nine names the command service accepts are handled above, so this is reached
            // only for names that bypass that check.
            return Failure(operation, "Unknown car-wash operation.");
        }

        /// <summary>
        /// Blank text gives an empty object so lookups fall back to their defaults; unparseable
        /// text gives null, which ReadStringValue treats as a bare value.
        /// </summary>
        private static JObject ReadObject(string requestData)
        {
            if (string.IsNullOrWhiteSpace(requestData))
                return new JObject();
            try { return JsonConvert.DeserializeObject<JObject>(requestData); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Accepts either a bare array or an object whose prices property holds one; a
        /// JsonException gives null.
        /// </summary>
        private static List<CarWashPrice> ReadPrices(string requestData)
        {
            try
            {
                var token = JsonConvert.DeserializeObject<JToken>(requestData);
                if (token is JObject request && request["prices"] != null)
                    token = request["prices"];
                return token?.ToObject<List<CarWashPrice>>();
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// CAPABILITIES and START are always listed, and each further name is added only when its
        /// flag is set; e.g. Status | ReadPrices adds GET_STATUS and GET_PRICES.
        /// </summary>
        private static List<string> GetSupportedOperations(
            SOLRENIX.Enums.CarWashCapabilities capabilities)
        {
            var operations = new List<string> { "CAPABILITIES",
                "START" };
            if (capabilities.HasFlag(SOLRENIX.Enums.CarWashCapabilities.Status))
                operations.Add("GET_STATUS");
            if (capabilities.HasFlag(SOLRENIX.Enums.CarWashCapabilities.GenerateCode))
                operations.Add("GET_CODE");
            if (capabilities.HasFlag(SOLRENIX.Enums.CarWashCapabilities.CheckCode))
                operations.Add("CHECK_CODE");
            if (capabilities.HasFlag(SOLRENIX.Enums.CarWashCapabilities.CancelCode))
                operations.Add("CANCEL_CODE");
            if (capabilities.HasFlag(SOLRENIX.Enums.CarWashCapabilities.ReadPrices))
                operations.Add("GET_PRICES");
            if (capabilities.HasFlag(SOLRENIX.Enums.CarWashCapabilities.WritePrices))
                operations.Add("SET_PRICES");
            if (capabilities.HasFlag(SOLRENIX.Enums.CarWashCapabilities.Report))
                operations.Add("GET_REPORT");
            return operations;
        }

        private static string ReadStringValue(string requestData, string propertyName)
        {
            var request = ReadObject(requestData);
            return request != null ? ReadString(request, propertyName)
                : (requestData ?? string.Empty).Trim();
        }

        private static string ReadString(JObject request, string propertyName)
        {
            // A null request or a missing property gives an empty string.
            return request?.Value<string>(propertyName) ?? string.Empty;
        }

        private static int ReadInt(JObject request, string propertyName)
        {
            // A missing or JSON-null value gives 0.
            return request?.Value<int?>(propertyName) ?? 0;
        }

        private static List<int> ReadIntList(JObject request, string propertyName)
        {
            // A missing property gives an empty list.
            return request?[propertyName]?.ToObject<List<int>>() ?? new List<int>();
        }

        private static PccCarWashOperationResult Success(string operation, object data, string message)
        {
            return new PccCarWashOperationResult
            {
                Success = true,
                Operation = operation,
                Data = data,
                Message = message
            };
        }

        private static PccCarWashOperationResult Failure(string operation, string message)
        {
            return new PccCarWashOperationResult
            {
                Success = false,
                Operation = operation,
                Message = message
            };
        }

        /// <summary>
        /// Data is an object with a single success member, serialized as {"success":true} or
        /// {"success":false}.
        /// </summary>
        private static PccCarWashOperationResult BooleanResult(string operation, bool success,
            string successMessage, string failureMessage)
        {
            return new PccCarWashOperationResult
            {
                Success = success,
                Operation = operation,
                Data = new { success },
                Message = success ? successMessage : failureMessage
            };
        }
    }
}
