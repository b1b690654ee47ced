// Stand-in for the SDM host SDK: operation modes in rising order of rights.
namespace SDM.Equipment.Operation;

public enum OperationMode
{
    Operator,
    Engineering
}
