namespace cyrolor.DataModels
{
    /// <summary>A pause for the operator between groups of operations; it runs no tool.</summary>
    public class StopOp : FabOperation
    {
        public override OperationType OperationType => OperationType.Stop;
    }
}
