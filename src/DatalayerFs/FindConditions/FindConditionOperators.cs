/*
 * Names the two ways find conditions combine: And and Or.
 */
namespace DatalayerFs.FindConditions
{
    enum FindConditionOperators
    {
        And,
        Or
    }
}
