/*
 * Partial class fragment holding the processor's timing, retry and prompt-id constants, two file
 * paths supplied by the constructor, null-tolerant XML attribute helpers, and a routine that
 * classifies a reader by its reported manufacturer.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLRENIX.Controllers;
using SOLRENIX.Models;
using SOLRENIX.Models.Conexxus;
using SOLRENIX.Models.Legacy;
using SOLRENIX.Models.Readers;
using SOLRENIX.Enums;
using System.Net.Http;

namespace SOLRENIX.ReaderSides.Conexxus {
	internal sealed partial class ConexxusProcessor {
		private const int StartupResponseTimeoutMs = 8000;
		private const int StartupResponseMaxTimeouts = 2;
		private const int TransactionResultMinimumDisplayMs = 5000;
		private const int ChipFallbackMaxFailures = 3;
		private const int ChipOpenStartupMaxAttempts = 5;
		/// <summary>
		/// Dynamic prompt ids span 200 through 989 inclusive, so the fixed ids 990 to 994 below sit
		/// just past that range and never collide with it.
		/// </summary>
		private const int DynamicPromptMinId = 200;
		private const int DynamicPromptMaxId = 989;
		private const int ChipFallbackPromptId = 990;
		private const int HouseCardMagPromptId = 991;
		private const int PrepayDisplayPromptId = 992;
		private const int TestImagePromptId = 993;
		private const int TestImageId = 994;
		private const string ConexxusTestImageFilename = "solrenix-test-image.png";
		private const string ConexxusTestImageHex = "89504E470D0A1A0A0000000D4948445200000060000000600806000000E2987738000000017352474200AECE1CE90000000467414D410000B18F0BFC6105000000097048597300000EC300000EC301C76FA8640000021A49444154785EEDD0516EDB401443D12CB5CBEDAE5AA4288A86D7C3D8D2881A5924707EAE9F0C481F1F3F7EFEAA132154164265215416426521541642652154164265215416426521541642652154164265215416426521541642652154164265215416426521541642652194F5396DBB20D4D0FFD3DF3643A88746D3BB972114B8E9EDCB100A46D3BB4D10EA8BD1F46E3384FAC74D6F3743A83FDCF4761784D2EFFD657ABB1BC2CDB9E9ED140837E6A6B7D320DCD8687A3715C24D8DA677D321DC909BDE4E8770336E7A7B08841B71D3DBC320DC849BDE1E0AE106DCF4F6700837309ADE4520BCB9D1F42E06E18D8DA67751086FCA4D6FA310763AFD851E70D3DB38841D967AB1BFDCF4F614081B3D9ADEA4B9E9ED69103670D3DB1437BD3D15C2466E7A9B309ADE9D0E610737BD3DD2687AB704849DDCF4F6086E7ABB048409DCF4762637BD5D06C2246E7A3B839BDE2E05612237BDDDC34D6F978330999BDE6EE1A6B74B4238809BDEBE6A34BD5B16C241DCF4F659A3E9DDD2100EE4A6B7DF71D3DBA5211CCC4D6F47DCF4767908016E7AABDCF4F6121042DCF476CF33CB430872DB737B2908616ECFDCE9FF5D0EC209DCDCEFFA3F9784709257A7CF5F16C2895E993E7B5908277B66FACCA5212CC04D6F2F0F6111FAC1DFF2E37F42A82C84CA42A82C84CA42A82C84CA42A82C84CA42A82C84CA42A82C84CA42A82C84CA42A82C84CA42A82C84CA42A82C848AFA0DF0E2A6C9323C823E0000000049454E44AE426082";
		private readonly string _promptsFile;
		private readonly string _emvPublicKeysFile;

		/// <summary>
		/// Only stores the two paths; nothing is read or checked here, so a null or missing path
		/// passes through unchanged.
		/// </summary>
		internal ConexxusProcessor(string promptsFile, string emvPublicKeysFile) {
			_promptsFile = promptsFile;
			_emvPublicKeysFile = emvPublicKeysFile;
		}

		/// <summary>
		/// The null-conditional makes a node with no attribute collection (Attributes null) report
		/// false instead of throwing.
		/// </summary>
		private static bool HasAttr(XmlNode node, string name) {
			return node.Attributes?[name] != null;
		}

		/// <summary>
		/// Returns an empty string both when the attribute is absent and when its value is empty,
		/// so use HasAttr when the two cases must be told apart.
		/// </summary>
		private static string AttrValue(XmlNode node, string name) {
			return node.Attributes?[name]?.Value ?? string.Empty;
		}

		/// <summary>
		/// Tests manufacturer substrings case-insensitively in a fixed order and the first match
		/// wins: "Wayne Bennett" becomes BENNETT. A null manufacturer becomes empty and matches
		/// nothing, and with no match readerModel and contactless_enabled are left as they were.
		/// </summary>
		private static void ApplyDetectedReaderModel(Reader r) {
			string manufacturer = r.DeviceManufacturer ?? string.Empty;

			if (manufacturer.Contains("Bennett", StringComparison.OrdinalIgnoreCase)) {
				r.readerModel = ReaderModel.BENNETT;
				r.contactless_enabled = true;
				return;
			}

			// Either name maps to the same WAYNE model.
			if (manufacturer.Contains("Wayne", StringComparison.OrdinalIgnoreCase) ||
				manufacturer.Contains("Dresser", StringComparison.OrdinalIgnoreCase)) {
				r.readerModel = ReaderModel.WAYNE;
				r.contactless_enabled = true;
				return;
			}

			// Last check; no return is needed because nothing follows it.
			if (manufacturer.Contains("Invenco", StringComparison.OrdinalIgnoreCase) ||
				manufacturer.Contains("Gilbarco", StringComparison.OrdinalIgnoreCase)) {
				r.readerModel = ReaderModel.INVENCO;
				r.contactless_enabled = true;
			}
		}
	}
}
