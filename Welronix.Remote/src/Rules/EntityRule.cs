/*
 * Rule contracts: a rule keeps an ordered list of conditions, each paired with a logical operator,
 * and actions grouped under escalators, and turns an event into a WelronixRuleAction; IEntityRule
 * adds an EntityType.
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
    public interface IEntityRule : IWelronixRule, Xml.IXmlReadWrite, ICloneable
    {
        EntityType EntityType { get; }
    }

    public interface IWelronixRule : Xml.IXmlReadWrite, ICloneable
    {
        string Id { get; set; }

        WelronixRuleType RuleType { get; }

        string OnType { get; set; }

        bool Enabled { get; set; }

        string Description { get; set; }

        long Created { get; set; }

        int Priority { get; set; }

        EventGroup EventGroups { get; }

        /// <summary>
        /// Each entry pairs a logical operator with its condition; RemoveCondition takes the
        /// condition's string id.
        /// </summary>
        List<Pair<RuleConditionLogicalOperator, IRuleCondition>> Conditions { get; }

        void AddCondition(RuleConditionLogicalOperator op, IRuleCondition c);

        void RemoveCondition(string conditionId);

        void ClearConditions();

        /// <summary>
        /// Each escalator owns a sorted list of actions; AddAction accepts one action or a whole
        /// SortList, and RemoveAction needs both the escalator id and the action id.
        /// </summary>
        List<Pair<IRuleActionEscalator, SortList<IRuleAction>>> Actions { get; }

        void AddAction(IRuleActionEscalator e, IRuleAction a);

        void AddAction(IRuleActionEscalator e, SortList<IRuleAction> sl);

        void RemoveAction(string escalatorId, string actionId);

        void ClearActions();

        void Initialize();

        void Release();

        /// <summary>
        /// ProcessEvent returns either Nothing or Remove for the given event.
        /// </summary>
        WelronixRuleAction ProcessEvent(IEvent eventObj);
    }

    public enum WelronixRuleType
    {
        Unknown = 0,
        EntityRule = 0x00000001,
    }

    public enum WelronixRuleAction
    {
        Nothing = 0,
        Remove = 1,
    }

    public interface IRule : Welronix.Xml.IXmlReadWrite
    {
        string Name { get; set; }
        RuleType RuleType { get; }
        EntityType EntityType { get; }
        string ActionValue { get; set; }
    }
}
