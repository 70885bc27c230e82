namespace SOLRENIX.Models
{
	public class DisplayPrompts
	{
		public int? PromptId { get; set; }
		public string? Description { get; set; }
		public string? PromptText { get; set; }
		public bool Sent { get; set; } = false; // Indicates if the prompt has been sent to the POS system
	}
}
