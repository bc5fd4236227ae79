using System;
using System.Collections.Generic;

namespace Sytedex.Ethics
{
    public enum AccountabilityRole
    {
        DecisionOwner = 0,
        AppealContact = 1,
    }

    /// <summary>
    /// Who holds each accountability role; assigning a role again replaces its holder.
    /// </summary>
    public sealed class AccountabilityAssignment
    {
        private readonly Dictionary<AccountabilityRole, string> _holders = new Dictionary<AccountabilityRole, string>();

        /// <summary>
        /// The minimum chain for redress: a named decision owner and a named appeal contact.
        /// </summary>
        public bool HasMinimumRedressChain => Holds(AccountabilityRole.DecisionOwner) && Holds(AccountabilityRole.AppealContact);

        public void Assign(AccountabilityRole role, string agentId)
        {
            _holders[role] = agentId?.Trim() ?? string.Empty;
        }

        private bool Holds(AccountabilityRole role) => _holders.TryGetValue(role, out var id) && !string.IsNullOrWhiteSpace(id);
    }
}
