/*
 * Holds one economy content definition: settings fixed when it is built, and job and job-pool
 * rules that keep their defaults unless an object initializer replaces them.
 */
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Economy;

namespace ALIVE.Core.Content.Economy;

public sealed class EconomyDefinition : ContentDefinition
{
    public const string ServerName = "server";

    internal EconomyDefinition(ContentEnvelope envelope, EconomySettings settings) : base(envelope)
    {
        Settings = settings;
    }

    public EconomySettings Settings { get; }
    public JobRules Jobs { get; init; } = JobRules.Default;
    public JobPoolRules JobPool { get; init; } = JobPoolRules.Default;
}
