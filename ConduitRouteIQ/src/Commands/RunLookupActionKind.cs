/*
 * Lists the three actions a run lookup can request: collect, show in model, or save config.
 */
namespace ConduitRouteIQ.Commands;

public enum RunLookupActionKind { Collect, ShowInModel, SaveConfig }
