/*
 * Declares the contract for a cluster database node. The node has a lifecycle of start and stop,
 * and a role that can be changed or switched over to another node. It exposes the native, master
 * and slave server objects, and it runs commands and queries, either typed against a model or
 * given as text with arguments.
 */
using System;
using System.Collections.Generic;
using OrigoDB.Core;
using OrigoDB.Enterprise.Configuration;

namespace OrigoDB.Enterprise.Networking.Server
{
    public interface IClusterServer
    {
        List<string> Errors { get; }
        NativeServer NativeServer { get; }
        MasterServer MasterServer { get; }
        SlaveServer SlaveServer { get; }
        DbConfiguration Config { get; }
        ServerState State { get; }
        event RoleChangedDelegate RoleChangedEvent;

        void Start();
        void Stop(bool force);
        void Stop();
        void SwitchOver(string node = "");
        void ChangeRole(ServerRole role);
        T Execute<M, T>(Func<M, T> query) where M : Model;
        object Execute(Command command);
        object Execute(Query query);
        object Execute(string query, object[] args);
    }

    /// <summary>
    /// Handlers get both the previous and the new role, so they can react to the transition itself.
    /// </summary>
    public delegate void RoleChangedDelegate(ServerRole oldRole, ServerRole newRole);

    public enum ServerState { Inactive, Transitioning, Active }

}
