/*
 * Holds one reported error: which device, which code and operation, plus text. The full
 * constructor fills Name and Description from the PccErrorCodes table, and ToString gives a
 * compact four-character code.
 */
namespace SOLRENIX.Models
{
    public class ErrorItem
    {
        public int DeviceNumber { get; set; }
        public int ErrorCode { get; set; }
        public int Operation { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public ErrorItem()
        {
        }

        /// <summary>
        /// PccErrorCodes.Get never returns null, so even an unlisted code gets a name. A null
        /// message falls back to the looked-up description.
        /// </summary>
        public ErrorItem(int deviceNumber, int errorCode, int operation = 0, string? message = null)
        {
            PccErrorCodeInfo info = PccErrorCodes.Get(errorCode);

            DeviceNumber = deviceNumber;
            this.ErrorCode = errorCode;
            Operation = operation;
            Name = info.Name;
            Description = info.Description;
            Message = message ?? Description;
        }

        /// <summary>
        /// Pads the device to two digits and shows only the code's low byte in hex: device 3, code
        /// 601 (0x259) gives "0359".
        /// </summary>
        public override string ToString()
        {
            return $"{DeviceNumber:00}{ErrorCode & 0xFF:X2}";
        }

    }
}
