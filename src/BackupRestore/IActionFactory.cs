/*
 * Builds the Action<IExecutionContext> delegates a run executes, holding the settings, plugin map
 * and package details they need. CreateActions expands one module's command text into actions.
 * CreateGuardAction wraps a list of actions in a single conditional action. The Note methods build
 * actions that record missing references, missing purposes, circular dependencies and completion.
 * Target.GenerateActionList is one caller of the first two.
 */
using System;
using System.Collections.Generic;

namespace Obrefen.CalveLor.BackupRestore
{
    public interface IActionFactory
    {
        ConfigSettings Settings { get; }
        List<string> MissingReferences { get; }
        int CreationCount { get; set; }
        string PackageName { get; }
        string PackagePath { get; }
        string TargetProductName { get; set; }
        Dictionary<string, PluginDescriptor> Plugins { get; set; }

        List<Action<IExecutionContext>> CreateActions(string moduleName, string cmd, bool isInternal);

        /// <summary>
        /// Target calls this with guardAttr "Version" and the module's version as guardValue.
        /// </summary>
        Action<IExecutionContext> CreateGuardAction(string moduleName,
            List<Action<IExecutionContext>> guardedActions,
            string guardAttr,
            string guardValue);

        Action<IExecutionContext> CreatePreambleAction();
        Action<IExecutionContext> NoteMissingReference(string target);
        Action<IExecutionContext> NoteMissingPurpose(string target, string purpose);
        Action<IExecutionContext> NoteCircularDependency(string target, string dependent);
        Action<IExecutionContext> NoteCompletion(string note);
    }
}
