/*
 * Record that exposes an optional grant as an IAccessGrantFeature.
 */
using Microsoft.AspNetCore.Http;

namespace Cyrodor.UserManagement.AspNetCore;

internal sealed record AccessGrantFeature(AccessGrant? Grant) : IAccessGrantFeature;
