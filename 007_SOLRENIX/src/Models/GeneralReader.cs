/*
 * Holds per-reader state: integer status flags, a command queue and the Reader status object, all
 * tied to one reader id.
 */
using System.Collections.Concurrent;
using SOLRENIX.Enums;    
using SOLRENIX.Models;
using AlteRel;
using Newtonsoft.Json;

namespace SOLRENIX.Models
{ 
	public class GeneralReader
	{
		public int exists = 0;
		public int PrinterIdle = 0;
		public int PrinterError = 0;
		public int PrinterPaperOut = 0;
		public int PrinterPaperLow = 0;
		public int KeyEntryType = 0;
		public int KeyEntryEcho = 0;
		public int CustomerMadeSelection = 0;
		public int LoggedOn = 0;
		public int readerid = 0;
		public Semaphore StatusLock;
		public ConcurrentQueue<GeneralReaderCommand> Commands = new ConcurrentQueue<GeneralReaderCommand>();
		public Reader Status = new Reader();

		public string startupKeyConfig = "";

		public GeneralReader(int readerid)
		{
			this.readerid = readerid;
			// The count is one with a maximum of one, so only one holder at a time gets past
			// WaitOne until Release is called.
			StatusLock = new Semaphore(1, 1);
		}
	}
}
