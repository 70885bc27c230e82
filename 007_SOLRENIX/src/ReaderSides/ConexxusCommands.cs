/*
 * Turns a few arguments into XML command strings for payment terminals, with one static builder
 * per command. Every builder nests an anonymous object under CENEFTTerminalCommands with the same
 * three namespace values, hands it to the XMLFromObject extension and returns the resulting text.
 * Most commands sit under an Item object that holds TerminalID, then an optional device wrapper
 * such as EFTPrinterCommand or EFTDisplayCommand, then the command with a caller-supplied
 * SequenceID. The class keeps no counter, so numbering requests and matching replies to them is up
 * to the caller. The only shared state is the log file name, and the EMV transaction builders have
 * no try block.
 */
using SOLRENIX.Models;
using AlteRel;

namespace SOLRENIX.ReaderSides;

using SOLRENIX.Models.Readers;

public static class ConexxusCommands
{
    /// <summary>
    /// Name of the log file. Only the builders whose catch block calls Utils.LogMsg use it:
    /// heartbeat, open and close chip reader, the two download builders and clear-all. The other
    /// builders discard the exception and return empty text.
    /// </summary>
    private static readonly string logfile = "conexxus-commands.log";
    
    /// <summary>
    /// Builds the keep-alive message. It is the only one that carries neither a TerminalID nor a
    /// SequenceID, so every call returns the same string. The inner HeartBeatCommand is an empty
    /// object, so the command gives the terminal no fields.
    /// </summary>
    public static string BuildHeartBeat()
    {
        try {
            // xsi and xsd hold the standard XML Schema instance and schema namespace URIs, and
            // xmlns names the terminal-commands schema. Every builder repeats these three values
            // literally, so a namespace change has to be made in each method.
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    EFTHeartBeatCommand = new {
                        HeartBeatCommand = new { }
                    }
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch (Exception e) {
            // Any exception from building or serialising is logged with its details, and control
            // then falls through to the empty return. Callers therefore learn of a failure only by
            // checking for an empty string, because nothing is rethrown.
            Utils.LogMsg("BuildLogon", logfile, e, 0, null, true, true, 25, General.version);
        }
        return string.Empty;
    }

    /// <summary>
    /// Builds a chip-reader message tied to the terminal. The inner object is named
    /// ExpectedSecurityLevel, and its Encrypted field is always the literal text "false", so no
    /// argument can change the security flag that is sent. Failures are logged and give empty text,
    /// as in the heartbeat builder.
    /// </summary>
    public static string BuildOpenChipReaderCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        ExpectedSecurityLevel = new {
                            SequenceID = seq,
                            Encrypted = "false",// true or false
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch (Exception e) {
            Utils.LogMsg("BuildLogon", logfile, e, 0, null, true, true, 25, General.version);
        }
        return string.Empty;
    }

    /// <summary>
    /// Builds a CloseChipReaderCommand placed directly under Item, beside TerminalID, that holds
    /// only the sequence number. Errors are logged to the same file and give empty text, as in the
    /// open builder above.
    /// </summary>
    public static string BuildCloseChipReaderCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        CloseChipReaderCommand = new {
                            SequenceID = seq,
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch (Exception e) {
            Utils.LogMsg("BuildLogon", logfile, e, 0, null, true, true, 25, General.version);
        }
        return string.Empty;
    }

    /// <summary>
    /// Puts a caller-built list of key definitions, together with rid and the sequence number, into
    /// DownloadPublicKeyCommand under a second nested Item. The method never inspects the list, so
    /// the shape of each element decides what each key entry contains. A null list is passed on as
    /// null. Exceptions are logged and give empty text.
    /// </summary>
    public static string BuildDownloadApplicationPublicKeysCommand(int terminal, int seq,
        List<object> KeyDefinition, string rid = "")
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        Item =
                            new {
                                DownloadPublicKeyCommand =
                                    new {
                                        rid = rid,
                                        SequenceID = seq,
                                        KeyDefinition = KeyDefinition
                                    }
                            }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch (Exception e) {
            Utils.LogMsg("BuildLogon", logfile, e, 0, null, true, true, 25, General.version);
        }
        return string.Empty;
    }

    /// <summary>
    /// Puts a caller-supplied object under a second nested Item as DownloadApplicationCommand. Its
    /// whole content comes from that object's members, so the caller builds the command body,
    /// including any sequence field it needs. Failures are logged to the shared file.
    /// </summary>
    public static string BuildDownloadApplicationCommand(int terminal, int seq, object DownloadApplicationCommand)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        Item =
                            new {
                                DownloadApplicationCommand = DownloadApplicationCommand
                            }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch (Exception e) {
            Utils.LogMsg("BuildLogon", logfile, e, 0, null, true, true, 25, General.version);
        }
        return string.Empty;
    }

    /// <summary>
    /// Requests the package version with GetPackageVersionCommand directly under Item. From here on
    /// the catch blocks capture no exception and log nothing, so a failure is silent and shows only
    /// as an empty return value.
    /// </summary>
    public static string BuildGetPackageVersionCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        GetPackageVersionCommand = new {
                            SequenceID = seq,
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds an operational-state query with TerminalID and GetOperationalStateCommand directly
    /// under Item, with no device wrapper in between. The command carries only the sequence number.
    /// </summary>
    public static string BuildGetOperationalStateCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        GetOperationalStateCommand = new {
                            SequenceID = seq,
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds a terminal-state query with the same flat shape as the operational-state builder.
    /// Only the inner element name differs, so the two must not be swapped when the expected reply
    /// matters.
    /// </summary>
    public static string BuildGetTerminalStateCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        GetTerminalStateCommand = new {
                            SequenceID = seq,
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds SetToIdleCommand directly under Item. It takes no options, so for a given terminal
    /// and sequence number the message is always the same.
    /// </summary>
    public static string BuildSetToIdleCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        SetToIdleCommand = new {
                            SequenceID = seq,
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds a GetStatusCommand directly under Item for the terminal as a whole. The same inner
    /// name also appears under the mag-stripe, printer, keypad, display and chip-card wrappers
    /// further down. The wrapper element is the only thing that separates these status requests, so
    /// it has to stay intact.
    /// </summary>
    public static string BuildGetStatusCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        GetStatusCommand = new {
                            SequenceID = seq,
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }


    /// <summary>
    /// The mag-stripe builders put an ExtendedMagStripeReaderCommand layer between Item and the
    /// command. Their commands therefore sit one level deeper than the terminal-level commands
    /// above.
    /// </summary>
    public static string BuildOpenMagStripeReaderCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        ExtendedMagStripeReaderCommand = new {
                            OpenMagStripeReaderCommand = new {
                                SequenceID = seq,
                            }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds GetOpenedCommand under the mag-stripe wrapper. The chip-card builder further down
    /// sends an inner element with the same name under EFTChipCardReaderCommand, so only the
    /// wrapper tells the two apart.
    /// </summary>
    public static string BuildMagStripeReaderGetOpenedCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        ExtendedMagStripeReaderCommand = new {
                            GetOpenedCommand = new {
                                SequenceID = seq
                            }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds the mag-stripe status request. It shares the inner GetStatusCommand name with four
    /// other builders, and only the ExtendedMagStripeReaderCommand wrapper separates it from them.
    /// </summary>
    public static string BuildGetMagStripeReaderStatusCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        ExtendedMagStripeReaderCommand = new {
                            GetStatusCommand = new {
                                SequenceID = seq
                            }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds a beep pattern inside EFTBeepCommand. ontime, offtime and beeps are passed through as
    /// plain numbers without range checks, so zero or negative values reach the terminal unchanged.
    /// With the defaults the message asks for 3 beeps, each with ontime 500 and offtime 500.
    /// </summary>
    public static string BuildBeepCommand(int terminal, int seq, int ontime = 500, int offtime = 500, int beeps = 3)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTBeepCommand = new {
                            BeepCommand = new {
                                SequenceID = seq,
                                ontime = ontime,
                                offtime = offtime,
                                beeps = beeps
                            }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds the printer status query under EFTPrinterCommand. Like the other two printer queries,
    /// it carries only the sequence number.
    /// </summary>
    public static string BuildGetPrinterStatusCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTPrinterCommand = new {
                            GetStatusCommand = new {
                                SequenceID = seq
                            }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds the paper-status query. It has the same shape as the printer status query, but its
    /// inner element is GetPaperStatusCommand.
    /// </summary>
    public static string BuildGetPrinterPaperStatusCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTPrinterCommand = new {
                            GetPaperStatusCommand =
                                new {
                                    SequenceID = seq
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds the printer-capabilities query, shaped like the other two printer queries, with
    /// GetCapabilitiesCommand as its inner element.
    /// </summary>
    public static string BuildGetPrinterCapabilitiesCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTPrinterCommand = new {
                            GetCapabilitiesCommand =
                                new {
                                    SequenceID = seq
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds a PrinterPrintCommand that prints one line of text and then cuts. bool.ToString
    /// returns "True" or "False", so each flag is lowercased before it is sent; for example,
    /// linefeed true becomes "true". justify and text go in unchanged, so their spelling and case
    /// reach the terminal exactly as given. With all defaults, the line "test" is printed
    /// left-justified with a line feed, a full cut and no eject.
    /// </summary>
    public static string BuildPrinterPrintCommand(int terminal, int seq, string text = "test",
        string justify = "Left", bool linefeed = true,
        bool fullcut = true, bool eject = false)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTPrinterCommand = new {
                            PrinterPrintCommand =
                                new {
                                    SequenceID = seq,
                                    PrintLine = new {
                                        Justify = justify,
                                        linefeed = linefeed.ToString().ToLower(),
                                        Value = text
                                    },
                                    Cut = new {
                                        Fullcut = fullcut.ToString().ToLower(),
                                        eject = eject.ToString().ToLower()
                                    }
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds GetSupportedKeyHierarchiesCommand under the EFTKeyManagementCommand wrapper. It
    /// carries only the sequence number.
    /// </summary>
    public static string BuildGetSupportedKeyHierarchiesCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTKeyManagementCommand = new {
                            GetSupportedKeyHierarchiesCommand =
                                new {
                                    SequenceID = seq,
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds the serial-number request. Note that it sits under EFTKeyManagementCommand, not under
    /// a general device wrapper or directly under Item.
    /// </summary>
    public static string BuildGetSerialNumberCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTKeyManagementCommand = new {
                            GetSerialNumberCommand =
                                new {
                                    SequenceID = seq
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds the keypad status query. In the message it uses the shared GetStatusCommand name
    /// under EFTKeypadCommand.
    /// </summary>
    public static string BuildGetKeypadStatusCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTKeypadCommand = new {
                            GetStatusCommand =
                                new {
                                    SequenceID = seq
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds GetKeypadTypeCommand under EFTKeypadCommand, with only the sequence number.
    /// </summary>
    public static string BuildGetKeypadTypeCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTKeypadCommand = new {
                            GetKeypadTypeCommand =
                                new {
                                    SequenceID = seq
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Sends the caller's PIN block text in ValidatePINBlockCommand under EFTKeypadCommand. The
    /// text is inserted with no format or length check, and a null pinblock is handed to
    /// XMLFromObject as null. On failure the method returns empty text.
    /// </summary>
    public static string BuildValidatePINBlockCommand(int terminal, int seq, string pinblock)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTKeypadCommand = new {
                            ValidatePINBlockCommand =
                                new {
                                    SequenceID = seq,
                                    PINBlock = pinblock
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds OpenCommand under EFTBarcodeCommand to open the barcode reader. It carries only the
    /// sequence number.
    /// </summary>
    public static string BuildOpenBarcodeReaderCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTBarcodeCommand = new {
                            OpenCommand =
                                new {
                                    SequenceID = seq,
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds LightsOnCommand under EFTBarcodeCommand. Like the open command, it carries only the
    /// sequence number.
    /// </summary>
    public static string BuildBarcodeTurnLightOnCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTBarcodeCommand = new {
                            LightsOnCommand =
                                new {
                                    SequenceID = seq,
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds GetSupportedLanguagesCommand under EFTDisplayCommand. It is the first of the display
    /// builders, which all share this wrapper except the secure-prompt builder.
    /// </summary>
    public static string BuildGetSupportedLanguagesCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTDisplayCommand = new {
                            GetSupportedLanguagesCommand =
                                new {
                                    SequenceID = seq,
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds the display status query, which is another GetStatusCommand told apart from the
    /// others only by the EFTDisplayCommand wrapper.
    /// </summary>
    public static string BuildGetDisplayStatusCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTDisplayCommand = new {
                            GetStatusCommand =
                                new {
                                    SequenceID = seq,
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds GetCurrentLanguageCommand under EFTDisplayCommand, with only the sequence number.
    /// </summary>
    public static string BuildGetCurrentLanguageCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTDisplayCommand = new {
                            GetCurrentLanguageCommand =
                                new {
                                    SequenceID = seq,
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Asks for one prompt's details by ID and language. With the defaults it requests prompt 1 in
    /// "en". The language text is passed unchanged, with no check against any list of supported
    /// languages.
    /// </summary>
    public static string BuildGetPromptDetailsCommand(int terminal, int seq, int promptid = 1, string language = "en")
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTDisplayCommand = new {
                            GetPromptDetailsCommand =
                                new {
                                    SequenceID = seq,
                                    PromptID = promptid,
                                    language = language,
                                },
                        }
                    }
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Asks for the list of prompts in one language, which defaults to "en". The language text goes
    /// in as given.
    /// </summary>
    public static string BuildGetPromptListCommand(int terminal, int seq, string language = "en")
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTDisplayCommand = new {
                            GetPromptListCommand =
                                new {
                                    SequenceID = seq,
                                    language = language,
                                },
                        }
                    }
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds DeleteAllPromptsCommand. It carries no prompt ID and no language, only the sequence
    /// number.
    /// </summary>
    public static string BuildDeleteAllPromptsCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTDisplayCommand = new {
                            DeleteAllPromptsCommand =
                                new {
                                    SequenceID = seq,
                                },
                        }
                    }
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Stores a prompt. The text goes into Template, and Template, description and the ID sit in a
    /// Prompt object beside the language. promptid is nullable, so a caller can pass null, and how
    /// a null ID is written is left to XMLFromObject. With the defaults, prompt 1 in "en" is stored
    /// with an empty template and an empty description.
    /// </summary>
    public static string BuildSetPromptDetailsCommand(int terminal, int seq, Nullable<int> promptid = 1,
        string language = "en", string text = "", string description = "")
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTDisplayCommand = new {
                            SetPromptDetailsCommand =
                                new {
                                    SequenceID = seq,
                                    language = language,
                                    Prompt =
                                        new {
                                            ID = promptid,
                                            Template = text,
                                            description = description,
                                        }
                                },
                        }
                    }
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Shows a stored prompt by ID, with the same nullable promptid as the set-details builder.
    /// softkeys is lowercased into displaysoftkeys, so the default false is sent as "false".
    /// </summary>
    public static string BuildDisplayPromptCommand(int terminal, int seq, Nullable<int> promptid = 1, bool softkeys = false)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTDisplayCommand = new {
                            DisplayPromptCommand =
                                new {
                                    SequenceID = seq,
                                    PromptID = promptid,
                                    displaysoftkeys = softkeys.ToString().ToLower(),
                                },
                        }
                    }
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds GetMessageWindowPropertiesCommand under EFTDisplayCommand, with only the sequence
    /// number.
    /// </summary>
    public static string BuildGetMessageWindowPropertiesCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTDisplayCommand = new {
                            GetMessageWindowPropertiesCommand =
                                new {
                                    SequenceID = seq,
                                },
                        }
                    }
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Sets the message window's colours, text alignment, position, size and font, grouped into
    /// nested objects under MessageWindowProperties. All values are passed through without checks,
    /// including whether the window fits the display and the case of the alignment words. With the
    /// defaults the window is 320 wide and 240 high at Top 0 and Left 0, and uses Tahoma at size 16
    /// with style 0.
    /// </summary>
    public static string BuildSetMessageWindowPropertiesCommand(int terminal, int seq, string forecolor = "FF000000",
        string backcolor = "00FFFFFF", string vAlign = "Top", string hAlign = "left", int lTop = 0, int lLeft = 0,
        int width = 320, int height = 240, string fName = "Tahoma", int fSize = 16, int fStyle = 0)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTDisplayCommand = new {
                            SetMessageWindowPropertiesCommand =
                                new {
                                    SequenceID = seq,
                                    MessageWindowProperties =
                                        new {
                                            ForeColor = forecolor,
                                            BackColor = backcolor,
                                            TextVerticalAlignment = vAlign,
                                            TextHorizontalAlignment = hAlign,
                                            LocationInDisplayArea =
                                                new {
                                                    Top = lTop,
                                                    Left = lLeft,
                                                },
                                            SizeOfWindow =
                                                new {
                                                    Width = width,
                                                    Height = height,
                                                },
                                            DisplayFont =
                                                new {
                                                    Name = fName,
                                                    Size = fSize,
                                                    Style = fStyle,
                                                }
                                        },
                                },
                        }
                    }
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds a secure prompt. Unlike the other prompt builders, it sits directly under Item and
    /// not under EFTDisplayCommand. minlength and maxlength are not checked against each other, so
    /// a minimum above the maximum is sent as it is. With the defaults the prompt is numeric and
    /// unencrypted, takes 1 to 225 characters, and sends AutoTerminate and Hidden as "false".
    /// pinsupportdata is inserted unchanged.
    /// </summary>
    public static string BuildDisplaySecurePromptCommand(int terminal, int seq, int promptid = 1, string language = "en",
        string securitylevel = "Unencrypted", string entrytype = "Numeric", int minlength = 1, int maxlength = 225,
        bool autoterminate = false, bool hidden = false, string pinsupportdata = "")
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        DisplaySecurePromptCommand =
                            new {
                                SequenceID = seq,
                                PromptID = promptid,
                                language = language,
                                SecurityLevel = securitylevel,
                                EntryType = entrytype,
                                MinLength = minlength,
                                MaxLength = maxlength,
                                AutoTerminate = autoterminate.ToString().ToLower(),
                                Hidden = hidden.ToString().ToLower(),
                                Pinsupportdata = pinsupportdata,
                            },
                    }
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Its Item has no TerminalID, because the method takes only a sequence number. The request is
    /// therefore not tied to any terminal, unlike every other command except the heartbeat.
    /// </summary>
    public static string BuildGetSupportedTerminalId(int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        EFTGetSupportedTerminalIDCommand = new {
                            SequenceID = seq,
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds GetDeviceManufacturerCommand directly under Item, beside TerminalID, with only the
    /// sequence number.
    /// </summary>
    public static string BuildGetDeviceManufacturer(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        GetDeviceManufacturerCommand = new {
                            SequenceID = seq,
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Enables function keys, using either the caller's list of key objects or a fixed Yes/No pair.
    /// Timeout defaults to 100 and is sent as a number. clearonsoftkey is lowercased into "true" or
    /// "false".
    /// </summary>
    public static string BuildEnableFunctionKeysCommand(int terminal, int seq, List<object> FunctionKey,
        bool clearonsoftkey = false,
        int timeout = 100, bool yesno = false)
    {
        // When yesno is true, the caller's list is ignored and a new local list is built.
        // Reassigning the parameter does not change the list the caller passed in.
        if (yesno) {
            FunctionKey = new List<object>();
            string[] yesnolabels = { "Yes", "No" };
            // Code is always four times Id. Tracing the loop: i=0 adds Id 1, Code 4 with the label
            // "Yes", and i=1 adds Id 2, Code 8 with the label "No".
            for (int i = 0; i < yesnolabels.Length; i++) {
                var FKey = new {
                    Id = i + 1,
                    Code = (i + 1) * 4,
                    Label = yesnolabels[i]
                };
                FunctionKey.Add(FKey);
            }
        }

        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EnableFunctionKeysCommand = new {
                            SequenceID = seq,
                            Timeout = timeout,
                            ClearOnSoftKey = clearonsoftkey.ToString().ToLower(),
                            FunctionKey = FunctionKey,
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds DisableFunctionKeysCommand, which carries only TerminalID and the sequence number.
    /// Its message has the same shape as the other single-command builders.
    /// </summary>
    public static string BuildDisableFunctionKeysCommand(int terminal, int seq, bool clearonsoftkey = false,
        int timeout = 100,
        bool yesno = false)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        DisableFunctionKeysCommand = new {
                            SequenceID = seq,
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Opens the chip card reader under EFTChipCardReaderCommand. This differs from
    /// BuildOpenChipReaderCommand, which uses no wrapper. fallback is lowercased into
    /// FallbackAllowed, so the default is "false", and timeout is sent as TimeOut with a default of
    /// 100.
    /// </summary>
    public static string BuildOpenChipCardReaderCommand(int terminal, int seq, bool fallback = false, int timeout = 100)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTChipCardReaderCommand = new {
                            ChipCardOpenCommand =
                                new {
                                    SequenceID = seq,
                                    FallbackAllowed = fallback.ToString().ToLower(),
                                    TimeOut = timeout
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Deactivates the chip card. release is lowercased into ReleaseReader, so the default true is
    /// sent as "true".
    /// </summary>
    public static string BuildDeactivateChipCardCommand(int terminal, int seq, bool release = true)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTChipCardReaderCommand = new {
                            DeactivateChipCardCommand =
                                new {
                                    SequenceID = seq,
                                    ReleaseReader = release.ToString().ToLower()
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds the chip-card status query, a GetStatusCommand told apart only by the
    /// EFTChipCardReaderCommand wrapper.
    /// </summary>
    public static string BuildChipCardGetStatusCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTChipCardReaderCommand = new {
                            GetStatusCommand =
                                new {
                                    SequenceID = seq
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds GetOpenedCommand under EFTChipCardReaderCommand. It has the same inner name as the
    /// mag-stripe builder and differs only in its wrapper.
    /// </summary>
    public static string BuildChipCardGetOpenedCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTChipCardReaderCommand = new {
                            GetOpenedCommand =
                                new {
                                    SequenceID = seq
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Passes a command APDU to the card as Data. The caller's string goes in unchanged, with no
    /// length or format check, and it defaults to empty text.
    /// </summary>
    public static string BuildChipCardProcessAPDUCommand(int terminal, int seq, string capdu = "")
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        EFTChipCardReaderCommand = new {
                            ProcessAPDUCommand =
                                new {
                                    SequenceID = seq,
                                    Data = capdu
                                }
                        }
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch {
            return string.Empty;
        }
    }

    /// <summary>
    /// Starts an EMV transaction. From here to BuildSetAmountsCommand there is no try block, so any
    /// exception reaches the caller instead of turning into empty text. The tag list holds 20 fixed
    /// tag strings plus one final entry. That entry joins a fixed prefix to amount with no padding
    /// or check; for example, "000000001500" gives "9F0206000000001500". A null amount joins as
    /// empty text and leaves only the prefix.
    /// </summary>
    public static string BuildInitiateTransactionCommand(int terminal, int seq, string amount)
    {
        var eFTDevice = new {
            CENEFTTerminalCommands = new {
                xsi = "http://www.w3.org/2001/XMLSchema-instance",
                xsd = "http://www.w3.org/2001/XMLSchema",
                xmlns = "http://tempuri.org/TerminalCommands.xsd",
                Item = new {
                    TerminalID = terminal,
                    Item = new {
                        InitiateTransactionCommand =
                            new {
                                SequenceID = seq,
                                EMVTagList = new List<string> {
                                    "42",
                                    "4F",
                                    "50",
                                    "57",
                                    "5A",
                                    "5F24",
                                    "5F28",
                                    "5F2D",
                                    "5F34",
                                    "5F53",
                                    "5F54",
                                    "5F55",
                                    "5F56",
                                    "87",
                                    "9F12",
                                    "9F33",
                                    "9F39",
                                    "9F67",
                                    "9F6E",
                                    "9F7C",
                                    "9F0206" + amount
                                },
                            }
                    }
                },
            }
        };
        return (eFTDevice.XMLFromObject());
    }

    /// <summary>
    /// Builds ContinueTransactionCommand. ContinueOnline is always the literal "true", and no
    /// argument can change it. The EMVTagList is a fixed list of 34 tag strings. Only the terminal
    /// and the sequence number vary between calls.
    /// </summary>
    public static string BuildContinueTransactionCommand(int terminal, int seq)
    {
        var eFTDevice = new {
            CENEFTTerminalCommands = new {
                xsi = "http://www.w3.org/2001/XMLSchema-instance",
                xsd = "http://www.w3.org/2001/XMLSchema",
                xmlns = "http://tempuri.org/TerminalCommands.xsd",
                Item = new {
                    TerminalID = terminal,
                    Item = new {
                        ContinueTransactionCommand =
                            new {
                                SequenceID = seq,
                                ContinueOnline = "true",
                                EMVTagList =
                                    new List<string>() {
                                        "9C00",
                                        "57",
                                        "5A",
                                        "5F24",
                                        "5F28",
                                        "5F2A",
                                        "5F34",
                                        "82",
                                        "84",
                                        "95",
                                        "9A",
                                        "9B",
                                        "9F03",
                                        "9F06",
                                        "9F07",
                                        "9F08",
                                        "9F09",
                                        "9F0D",
                                        "9F10",
                                        "9F11",
                                        "9F1A",
                                        "9F1E",
                                        "9F20",
                                        "9F21",
                                        "9F26",
                                        "9F27",
                                        "9F33",
                                        "9F34",
                                        "9F35",
                                        "9F36",
                                        "9F37",
                                        "9F39",
                                        "9F41",
                                        "9F6E"
                                    }
                            }
                    }
                },
            }
        };
        return (eFTDevice.XMLFromObject());
    }

    /// <summary>
    /// Builds CompleteOnlineTransactionCommand with a one-entry EMVTagList holding a fixed string.
    /// No response data is taken from the caller, so the message varies only by terminal and
    /// sequence number.
    /// </summary>
    public static string BuildCompleteOnlineTransactionCommand(int terminal, int seq)
    {
        var eFTDevice = new {
            CENEFTTerminalCommands = new {
                xsi = "http://www.w3.org/2001/XMLSchema-instance",
                xsd = "http://www.w3.org/2001/XMLSchema",
                xmlns = "http://tempuri.org/TerminalCommands.xsd",
                Item = new {
                    TerminalID = terminal,
                    Item = new {
                        CompleteOnlineTransactionCommand =
                            new {
                                SequenceID = seq,
                                EMVTagList =
                                    new List<string>() {
                                        "8A025A33"
                                    }
                            }
                    }
                },
            }
        };
        return (eFTDevice.XMLFromObject());
    }

    /// <summary>
    /// Builds GetEMVModuleStatusCommand under the nested Item. Like the other EMV builders, it has
    /// no try block, so exceptions reach the caller.
    /// </summary>
    public static string BuildGetEMVModuleStatusCommand(int terminal, int seq)
    {
        var eFTDevice = new {
            CENEFTTerminalCommands = new {
                xsi = "http://www.w3.org/2001/XMLSchema-instance",
                xsd = "http://www.w3.org/2001/XMLSchema",
                xmlns = "http://tempuri.org/TerminalCommands.xsd",
                Item = new {
                    TerminalID = terminal,
                    Item = new {
                        GetEMVModuleStatusCommand =
                            new {
                                SequenceID = seq,
                            }
                    }
                },
            }
        };
        return (eFTDevice.XMLFromObject());
    }
    
    /// <summary>
    /// Handles building XML commands for AID filtering
    /// </summary>
    /// <returns>A string containing the XML command</returns>
    public static string BuildRemoteAIDFilteredListCommand(
        int terminal, 
        int seq, 
        Reader r, 
        HashSet<string> allowedAIDs
    ) {
        // Keeps only the reader's RemoteAIDFilter entries whose AID is in allowedAIDs, in the
        // reader's order, and reduces each to AID and SoftkeyLabel. For example, with filter
        // entries A1, A2 and A3 and an allowed set {A3, A1}, the list is A1 then A3. Duplicate
        // filter entries that match are kept twice. If nothing matches, the message is still built
        // with an empty list.
        var AIDList = new List<object>();
        
        // Membership uses the comparer of whatever set the caller passed. There is no try block,
        // so a null reader, filter or set throws straight to the caller.
        foreach (var filter in r.RemoteAIDFilter) {
            if (allowedAIDs.Contains(filter.AID)) {
                var appCommand = new {
                    AID = filter.AID,
                    SoftkeyLabel = filter.SoftkeyLabel
                };
                AIDList.Add(appCommand);
            }
        }

        // The filtered list is sent as AID inside EnableRIDCommand under the nested Item.
        var eFTDevice = new {
            CENEFTTerminalCommands = new {
                xsi = "http://www.w3.org/2001/XMLSchema-instance",
                xsd = "http://www.w3.org/2001/XMLSchema",
                xmlns = "http://tempuri.org/TerminalCommands.xsd",
                Item = new {
                    TerminalID = terminal,
                    Item = new {
                        EnableRIDCommand = new {
                            SequenceID = seq,
                            AID = AIDList
                        }
                    }
                },
            }
        };
        return (eFTDevice.XMLFromObject());
    }

    /// <summary>
    /// Unlike the other EMV builders, this one sets EMVTagList to a single string, not a list. That
    /// string is the same fixed prefix joined to amount as in the initiate builder, so the default
    /// empty amount sends the prefix alone. There is no try block.
    /// </summary>
    public static string BuildSetAmountsCommand(int terminal, int seq, string amount = "")
    {
        var eFTDevice = new {
            CENEFTTerminalCommands = new {
                xsi = "http://www.w3.org/2001/XMLSchema-instance",
                xsd = "http://www.w3.org/2001/XMLSchema",
                xmlns = "http://tempuri.org/TerminalCommands.xsd",
                Item = new {
                    TerminalID = terminal,
                    Item = new {
                        SetAmountCommand =
                            new {
                                SequenceID = seq,
                                EMVTagList = "9F0206" + amount
                            }
                    }
                },
            }
        };
        return (eFTDevice.XMLFromObject());
    }

    /// <summary>
    /// Builds ClearAllApplicationsAndKeysCommand under the nested Item used by the download
    /// builders. As with those builders, failures are logged to the shared file and give empty
    /// text.
    /// </summary>
    public static string BuildClearAllApplicationsAndKeysCommand(int terminal, int seq)
    {
        try {
            var eFTDevice = new {
                CENEFTTerminalCommands = new {
                    xsi = "http://www.w3.org/2001/XMLSchema-instance",
                    xsd = "http://www.w3.org/2001/XMLSchema",
                    xmlns = "http://tempuri.org/TerminalCommands.xsd",
                    Item = new {
                        TerminalID = terminal,
                        Item = new {
                            ClearAllApplicationsAndKeysCommand = new {
                                SequenceID = seq,
                            }
                        },
                    },
                }
            };
            return (eFTDevice.XMLFromObject());
        } catch (Exception e) {
            Utils.LogMsg("BuildLogon", logfile, e, 0, null, true, true, 25, General.version);
        }
        return string.Empty;
    }
}
