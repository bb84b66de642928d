/*
 * Lists the kinds of parameter identity and how a transfer source resolves: skip, use the value,
 * or conflict.
 */
namespace ConduitRouteIQ.Core.ParamTransfer;

public enum ParamIdentityKind { None, Shared, BuiltIn, Project }

public enum SourceResolution { Skip, UseValue, Conflict }
