namespace SOLRENIX.Enums
{
    /// <summary>
    /// Kind of a workflow line written by CommonLogging.LogWorkflow.
    /// </summary>
    public enum WorkflowState
    {
        Info
    }
}
