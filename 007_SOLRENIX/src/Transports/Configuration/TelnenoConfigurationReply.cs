using AlteRel.Telneno;

namespace SOLRENIX.Transports.Configuration;

internal static class TelnenoConfigurationReply
{
	internal const byte HongYangNonEncryptedAck = 0x66;
	internal const byte HongYangEncrypted2Ack = 0x76;

	internal static bool TryResolveMode(char requestedFlags, byte reply, out byte mode)
	{
		mode = reply;

		// The Telneno Configuration communication page sends MODE+token, so the
		// returned mode byte is the wire mode. Hong Yang instead sends CMD+token,
		// where an ACK means the command was accepted by the current mode; normalize
		// those command-specific ACK codes to the Hong Yang modes.
		if (requestedFlags is not ('Y' or 'y'))
		{
			return TelnenoUtils.IsValidMode(reply);
		}

		if (reply == HongYangNonEncryptedAck)
		{
			mode = (byte)TelnenoMode.NonEncrypted;
			return true;
		}

		if (reply == HongYangEncrypted2Ack)
		{
			mode = (byte)TelnenoMode.Encrypted2;
			return true;
		}

		return false;
	}
}
