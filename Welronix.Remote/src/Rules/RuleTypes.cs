/*
 * Condition, action and escalator contracts for rules, with the enums that classify conditions and
 * that join or compare them.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welronix.Common;
using Welronix.Xml;
using Welronix.Remote.Event;
using Welronix.Collection;

namespace Welronix.Remote.Rules
{
    public enum RuleConditionType
    {
        Unknown = 0,
        Property = 0x00000001,
        Application = 0x00000002,
    }

    public enum RuleConditionLogicalOperator
    {
        /// <summary>
        /// Logical operators are single bits, with NONE as zero for no join.
        /// </summary>
        NONE = 0,
        AND = 0x00000001,
        OR = 0x00000002,
    }

    public enum RuleConditionComparisonOperator
    {
        NONE = 0,
        /// <summary>
        /// Comparison operators also take one bit each, from EQUALS at 0x01 to CONTAINS at 0x40.
        /// </summary>
        EQUALS = 0x00000001,
        NOTEQUALS = 0x00000002,
        GREATER = 0x00000004,
        LESS = 0x00000008,
        GREATEROREQUAL = 0x00000010,
        LESSOREQUAL = 0x00000020,
        CONTAINS = 0x00000040
    }

    public interface IRuleCondition : Welronix.Xml.IXmlReadWrite
    {
        bool Initialize(List<Pair<string, string>> parameters);
        string Id { get; }
        RuleConditionType ConditionType { get; }
        EventGroup EventGroup { get; }
        uint EventId { get; }
        RuleConditionLogicalOperator LogicalOperator { get; set; }
        bool LogicalNegation { get; set; }
    }

    public interface IRuleAction
    {
        string Id { get; }
        /// <summary>
        /// Actions and escalators save and load their settings as a definition string;
        /// ReadDefinition returns a bool.
        /// </summary>
        string WriteDefinition();
        bool ReadDefinition(string def);
    }

    public interface IRuleActionEscalator
    {
        string Id { get; }
        /// <summary>
        /// EscalateAfter is the TimeSpan delay attached to this escalator.
        /// </summary>
        TimeSpan EscalateAfter { get; }
        string WriteDefinition();
        bool ReadDefinition(string def);
    }

    public enum RuleType
    {
        Membership = 0x00000001, 
        Mailbox = 0x00000002,
    }
}
