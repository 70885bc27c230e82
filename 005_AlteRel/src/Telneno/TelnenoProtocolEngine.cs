/*
 * Turns a raw serial or Ethernet byte stream into logical bytes and frames, and builds escaped
 * wire bytes for sending. Each received byte is first unstuffed, then routed by the mode chosen
 * once through PrimeMode. Plain modes pass bytes through, the per-byte encrypted modes decrypt
 * each byte, and Encrypted runs a framing state machine kept in an OldFrameState. Decrypted bytes
 * are raised through OnPlainByte and finished Encrypted frames through OnFrame. Choosing an
 * encrypted mode seeds the shared cipher with fresh random bytes, which the first BuildTxFrame
 * call puts in front of its output.
 */
using System;

namespace AlteRel.Telneno
{
    public sealed class TelnenoProtocolEngine
    {
        /// <summary>
        /// One cipher instance serves both receiving and sending. It is keyed in the constructor
        /// and seeded again when an encrypted mode is selected.
        /// </summary>
        private readonly TelnenoCipher cipher = new();

        /// <summary>
        /// Carries a pending escape prefix across FeedByte calls, so a 10 xx pair split between two
        /// calls still decodes.
        /// </summary>
        private bool gotEscapeFlag;
        /// <summary>
        /// Together with pendingSeed, this decides whether the next BuildTxFrame puts the seed
        /// first. Only the first frame after an encrypted mode is chosen does.
        /// </summary>
        private bool seedSent;
        private byte[]? pendingSeed;
        /// <summary>
        /// Once set, later PrimeMode calls are ignored, so Mode cannot change within a session.
        /// </summary>
        private bool modeLockedForSession;

        private readonly OldFrameState old = new();

        private static readonly byte[] LegacyKey16 = TelnenoCryptoConstants.LegacyRijndaelKey16;
        private const byte OldSyncFlag = 0xAA;
        /// <summary>
        /// Upper bound on the data length an Encrypted frame may declare; a larger header drops the
        /// frame.
        /// </summary>
        private const int MaxOldFramePayloadLength = 4096;

        public event Action<byte>? OnPlainByte;
        public event Action<byte[]>? OnFrame;
        public event Action<TelnenoMode>? OnModeDetected;

        /// <summary>
        /// Stays None until PrimeMode accepts a byte. While it is None, FeedByte passes bytes
        /// through and BuildTxFrame sends the payload unencrypted.
        /// </summary>
        public TelnenoMode Mode { get; private set; }

        public TelnenoProtocolEngine()
        {
            cipher.Initialize(LegacyKey16);
        }

        /// <summary>
        /// Select the protocol mode from a mode byte.
        /// Invalid mode bytes are ignored; the mode can be selected only once per session.
        /// </summary>
        public void PrimeMode(byte modeByte)
        {
            // Validity is checked before the lock, so an invalid byte neither sets a mode nor uses
            // up the single allowed selection.
            if (!TelnenoUtils.IsValidMode(modeByte)) return;

            if (modeLockedForSession) return;

            Mode = (TelnenoMode)modeByte;
            modeLockedForSession = true;
            ModeSelected();
        }

        /// <summary>
        /// Feed one RAW byte as received from the serial/Ethernet stream.
        /// This class owns byte-unstuffing.
        /// Logical, unescaped byte (0x10 30 -> 00).
        /// </summary>
        public void FeedByte(byte raw)
        {
            // False means the byte was the 0x10 prefix and carries no data yet; gotEscapeFlag
            // remembers it for the next byte.
            if (!TelnenoUtils.TryUnescape(raw, ref gotEscapeFlag, out byte unescaped))
            {
                return;
            }

            switch (Mode)
            {
                case TelnenoMode.NonEncrypted:
                case TelnenoMode.V3_NonEncrypted:
                    EmitByte(unescaped);
                    break;

                // Old legacy mode carries [AA][AA][total][total][bytes...].
                case TelnenoMode.Encrypted:
                    ProcessOldMode(unescaped);
                    break;

                // These modes have no framing here: each byte is decrypted and emitted on its own,
                // and OnFrame is never raised.
                case TelnenoMode.Encrypted2:
                    EmitByte(cipher.DecryptByte(unescaped));
                    break;

                case TelnenoMode.V3_Encrypted:
                case TelnenoMode.V3_Encrypted2:
                    EmitByte(cipher.DecryptByte(unescaped));
                    break;

                default:
                    EmitByte(unescaped);
                    break;
            }
        }

        private void ModeSelected()
        {
            OnModeDetected?.Invoke(Mode);

            // The cipher is seeded here, before any frame is built, so every sent frame is
            // encrypted under the seed that BuildTxFrame later puts before the first one.
            if (Mode == TelnenoMode.Encrypted
                || Mode == TelnenoMode.Encrypted2
                || Mode == TelnenoMode.V3_Encrypted
                || Mode == TelnenoMode.V3_Encrypted2)
            {
                pendingSeed = TelnenoUtils.GenerateRandom16();
                cipher.Seed(pendingSeed);
                seedSent = false;
            }
            else
            {
                pendingSeed = null;
                seedSent = true;
            }

            // Drops any half-read Encrypted frame, so parsing starts again at the sync bytes.
            old.Reset();
        }

        private void EmitByte(byte b)
        {
            OnPlainByte?.Invoke(b);
        }

        private void EmitFrame(byte[] frame)
        {
            OnFrame?.Invoke(frame);
        }

        // ---------------------------------------------------------------
        // OLD CRYPTO RX STATE MACHINE
        // ---------------------------------------------------------------
        private void ProcessOldMode(byte unescaped)
        {
            // Step A: two AA sync bytes (plain).
            if (old.SyncCount < 2)
            {
                // Any byte other than 0xAA restarts the sync count. After two in a row, the next
                // byte is read as the high byte of the total even if it is 0xAA.
                if (unescaped == OldSyncFlag)
                {
                    old.SyncCount++;
                }
                else
                {
                    old.SyncCount = 0;
                }

                if (old.SyncCount == 2)
                {
                    // Counters are cleared but SyncCount stays 2. ClearPayload is used instead of
                    // Reset because Reset would zero SyncCount.
                    old.TotalCountRemaining = 0;
                    old.TotalCountBytesRead = 0;
                    old.DataCountRemaining = 0;
                    old.DataCountBytesRead = 0;
                    old.ClearPayload();
                }
                return;
            }

            // Step B: total length high/low bytes (plain).
            if (old.TotalCountBytesRead < 2)
            {
                if (old.TotalCountBytesRead == 0)
                {
                    // The total is big-endian: bytes 00 05 give a total of 5.
                    old.TotalCountRemaining = unescaped << 8;
                }
                else
                {
                    old.TotalCountRemaining |= unescaped;
                }

                old.TotalCountBytesRead++;
                if (old.TotalCountBytesRead == 2)
                {
                    // The total includes the two data-length bytes, so a total under 2 cannot hold
                    // a frame and parsing restarts.
                    if (old.TotalCountRemaining < 2)
                    {
                        old.Reset();
                        return;
                    }

                    old.DataCountBytesRead = 0;
                    old.DataCountRemaining = 0;
                }
                return;
            }

            // Step C: data-length high/low bytes.
            if (old.DataCountBytesRead < 2)
            {
                // Unlike the sync and total bytes, the data-length bytes arrive encrypted.
                byte c = cipher.DecryptByte(unescaped);

                if (old.DataCountBytesRead == 0)
                {
                    old.DataCountRemaining = c << 8;
                }
                else
                {
                    old.DataCountRemaining |= c;
                }

                old.DataCountBytesRead++;
                // Each data-length byte also uses up one unit of the total.
                old.TotalCountRemaining -= 1;

                if (old.TotalCountRemaining < 0)
                {
                    old.Reset();
                    return;
                }

                if (old.DataCountBytesRead == 2)
                {
                    // Checked after both length bytes, when the total already excludes them. A
                    // data length above 4096, or above what is left of the total, drops the frame.
                    if (!old.HasSaneCounts(MaxOldFramePayloadLength))
                    {
                        old.Reset();
                        return;
                    }

                    old.AllocPayload();
                    // An empty payload is a whole frame; footer bytes left in the total go to Step E.
                    if (old.DataCountRemaining == 0)
                    {
                        EmitFrame(old.GetPayloadCopy());
                        // Reset happens only when nothing is left. Otherwise SyncCount and both
                        // read counters stay at 2 and DataCountRemaining stays at 0, which sends
                        // the next bytes to Step E.
                        if (old.TotalCountRemaining == 0) old.Reset();
                    }
                }
                return;
            }

            // Step D: decrypt and copy payload bytes.
            if (old.DataCountRemaining > 0)
            {
                // Each payload byte is raised immediately through OnPlainByte and also stored for
                // the frame raised once the data length is used up.
                byte b = cipher.DecryptByte(unescaped);

                old.StorePayload(b);
                EmitByte(b);

                old.DataCountRemaining -= 1;
                old.TotalCountRemaining -= 1;

                if (old.TotalCountRemaining < 0)
                {
                    old.Reset();
                    return;
                }

                if (old.DataCountRemaining == 0)
                {
                    EmitFrame(old.GetPayloadCopy());
                    // The frame ends when the data length is reached. Any total left over is not
                    // counted as footer, because Reset goes back to sync search.
                    old.Reset();
                }
                return;
            }

            // Step E: footer bytes count only.
            old.TotalCountRemaining -= 1;
            // Footer bytes are not inspected; once the total reaches zero the parser goes back to
            // sync search.
            if (old.TotalCountRemaining <= 0)
            {
                old.Reset();
            }
        }

        /// <summary>
        /// Build raw wire bytes for host payload.
        /// Logical payload bytes in, escaped bytes out.
        /// </summary>
        public byte[] BuildTxFrame(byte[] payload)
        {
            // A null payload is sent as an empty one.
            if (payload == null) payload = Array.Empty<byte>();

            byte[] plainBody;

            switch (Mode)
            {
                case TelnenoMode.NonEncrypted:
                case TelnenoMode.V3_NonEncrypted:
                    plainBody = payload;
                    break;

                case TelnenoMode.Encrypted:
                    plainBody = BuildOldEncrypted(payload);
                    break;

                case TelnenoMode.Encrypted2:
                    plainBody = BuildEncryptedSimple(payload);
                    break;

                case TelnenoMode.V3_Encrypted:
                case TelnenoMode.V3_Encrypted2:
                    plainBody = BuildEncryptedSimple(payload);
                    break;

                default:
                    plainBody = payload;
                    break;
            }

            // Only the first frame after an encrypted mode is selected carries the seed. Seed and
            // body are escaped separately and joined with the seed first.
            if (!seedSent && pendingSeed != null)
            {
                seedSent = true;
                byte[] seedWire = TelnenoUtils.Escape(pendingSeed);
                // Escaping runs after encryption, so encrypted bytes equal to 00, FF or 10 are
                // stuffed as well.
                byte[] dataWire = TelnenoUtils.Escape(plainBody);

                byte[] both = new byte[seedWire.Length + dataWire.Length];
                Buffer.BlockCopy(seedWire, 0, both, 0, seedWire.Length);
                Buffer.BlockCopy(dataWire, 0, both, seedWire.Length, dataWire.Length);
                return both;
            }

            return TelnenoUtils.Escape(plainBody);
        }

        private byte[] BuildEncryptedSimple(byte[] payload)
        {
            var enc = new byte[payload.Length];
            for (int i = 0; i < payload.Length; i++)
            {
                enc[i] = cipher.EncryptByte(payload[i]);
            }
            return enc;
        }

        private byte[] BuildOldEncrypted(byte[] payload)
        {
            int payloadLen = payload.Length;
            // The total counts the two data-length bytes plus the payload. A 3-byte payload gives
            // total 5 and a 9-byte frame: AA AA 00 05, then encrypted 00 03, then three encrypted
            // payload bytes. On receive, the total drops from 5 to 3 after the length bytes,
            // matching the data length, and reaches 0 with the last payload byte.
            int total = payloadLen + 2;
            // Two sync, two total and two data-length bytes come before the payload; no footer is
            // written.
            var frame = new byte[2 + 2 + 2 + payloadLen];
            int idx = 0;

            frame[idx++] = OldSyncFlag;
            frame[idx++] = OldSyncFlag;

            frame[idx++] = (byte)((total >> 8) & 0xFF);
            frame[idx++] = (byte)(total & 0xFF);

            // Length bytes are encrypted before the payload, in wire order, which is the same
            // order the receiver decrypts them.
            frame[idx++] = cipher.EncryptByte((byte)((payloadLen >> 8) & 0xFF));
            frame[idx++] = cipher.EncryptByte((byte)(payloadLen & 0xFF));

            for (int i = 0; i < payload.Length; i++)
            {
                frame[idx++] = cipher.EncryptByte(payload[i]);
            }

            return frame;
        }

        /// <summary>
        /// Receive state for one Encrypted frame. The Remaining and BytesRead pairs tell
        /// ProcessOldMode which step the next byte belongs to.
        /// </summary>
        private sealed class OldFrameState
        {
            public int SyncCount;
            public int TotalCountRemaining;
            public int TotalCountBytesRead;
            public int DataCountRemaining;
            public int DataCountBytesRead;

            private byte[]? payload;
            private int payloadIndex;

            public bool HasSaneCounts(int maxPayloadLength)
            {
                if (TotalCountRemaining < 0) return false;
                if (DataCountRemaining < 0) return false;
                if (DataCountRemaining > maxPayloadLength) return false;

                // Payload bytes are part of the total count.
                if (DataCountRemaining > TotalCountRemaining) return false;

                return true;
            }

            public void AllocPayload()
            {
                // A zero data length gives an empty array, so GetPayloadCopy returns an empty
                // frame.
                if (DataCountRemaining < 0) DataCountRemaining = 0;
                payload = new byte[DataCountRemaining];
                payloadIndex = 0;
            }

            public void StorePayload(byte b)
            {
                // Writes past the allocated length are dropped instead of throwing.
                if (payload == null) return;
                if (payloadIndex < payload.Length)
                {
                    payload[payloadIndex++] = b;
                }
            }

            public byte[] GetPayloadCopy()
            {
                // Returns only the bytes stored so far, as a new array, so handlers keep their
                // frame after the buffer is cleared.
                if (payload == null || payloadIndex <= 0)
                {
                    return Array.Empty<byte>();
                }

                var copy = new byte[payloadIndex];
                Buffer.BlockCopy(payload, 0, copy, 0, payloadIndex);
                return copy;
            }

            public void ClearPayload()
            {
                payload = null;
                payloadIndex = 0;
            }

            /// <summary>
            /// Goes back to sync search. Unlike ClearPayload, it also zeroes SyncCount and all
            /// counters.
            /// </summary>
            public void Reset()
            {
                SyncCount = 0;
                TotalCountRemaining = 0;
                TotalCountBytesRead = 0;
                DataCountRemaining = 0;
                DataCountBytesRead = 0;
                payload = null;
                payloadIndex = 0;
            }
        }
    }
}
