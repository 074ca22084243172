/*
 * Sample page and action names; the Orders page also declares Approve.
 */
using Cyrodor.UserManagement.Contracts;

namespace Cyrodor.UserManagement.Example;

[PermissionPages]
public enum Pages { [PageActions(nameof(Actions.Approve))] Orders, Reports }

public enum Actions { View, Approve }
