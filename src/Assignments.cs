/*
 * Normalises the people assigned to a card and keeps its two assignee fields in step. Names reads
 * the list form, or the single Assignee when the list is null or empty, then drops blank entries,
 * trims, and removes case-insensitive duplicates. Set stores such a list and mirrors its first
 * entry into Assignee. Validate replaces each name with the spelling found in the member list
 * before storing it.
 */
using System.Linq;

namespace TaskFlow {
    // A pure testable rule: each card has its exact direct participants.
    public static class Assignments {
        public static System.Collections.Generic.List<string> Names(Card card) {
            // The fallback wraps a possibly null Assignee; the blank filter below removes it, so
            // an unassigned card yields an empty list.
            var raw = card.Assignees != null && card.Assignees.Count > 0
                      ? card.Assignees : new System.Collections.Generic.List<string>{card.Assignee};
            return raw.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())
                      .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        }
        public static bool Has(Card card, string person) { return Names(card).Any(x => string.Equals(x, person, System.StringComparison.OrdinalIgnoreCase)); }
        public static void Set(Card card, params string[] people) { Set(card, (System.Collections.Generic.IEnumerable<string>)people); }
        public static void Set(Card card, System.Collections.Generic.IEnumerable<string> people) {
            card.Assignees = people.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())
                                    .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            card.Assignee = card.Assignees.FirstOrDefault() ?? "";
        }
        public static void Validate(Card card, System.Collections.Generic.List<string> members) {
            var people = Names(card);
            if (people.Count > 100) throw new System.Exception("Bir tapşırığa ən çox 100 əməkdaş təyin oluna bilər.");
            var canonical = new System.Collections.Generic.List<string>();
            foreach (var person in people) {
                // The match ignores case, so a name typed in another case is stored as the member
                // list spells it. The first unmatched name aborts before anything is written.
                var actual = members.FirstOrDefault(x => string.Equals(x, person, System.StringComparison.OrdinalIgnoreCase));
                if (actual == null) throw new System.Exception("Əməkdaş tapılmadı: " + person);
                canonical.Add(actual);
            }
            Set(card, canonical);
        }
    }
}
