// Stand-in for the SDM host's security contracts: what the secured view model base calls.
namespace SDM.Core.Security;

public interface ISecurityService
{
    bool HasPermission(string permissionId);
}

public interface ISecurityAuditService
{
    void RecordDenied(string permissionId, string action);
}
