/*
 * Pluralizes and singularizes English words, and converts between Pascal case and space-separated
 * words. Pluralize and Singularize each walk an ordered array of regexes and use the replacement
 * string at the same index in a second array, so each pair of arrays must keep equal length and
 * matching order. Inflection is done with regex substitution alone, with no word list beyond what
 * the patterns spell out. The casing helpers work character by character through a StringBuilder.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Common.Torteno.Utilities
{
	public class StringUtilities
	{
		/// <summary>
		/// Rules are tried in order and the first match wins, so specific endings must come before
		/// general ones; the final "$" matches every string, including an empty one, and just
		/// appends "s".
		/// </summary>
		protected static Regex[] pluralizeRules = new Regex[]
			{
				new Regex("(m)an$", RegexOptions.IgnoreCase),
				new Regex("(pe)rson$", RegexOptions.IgnoreCase),
				new Regex("(child)$", RegexOptions.IgnoreCase),
				new Regex("^(ox)$", RegexOptions.IgnoreCase),
				new Regex("(ax|test)is$", RegexOptions.IgnoreCase),
				new Regex("(octop|vir)us$", RegexOptions.IgnoreCase),
				new Regex("(alias|status)$", RegexOptions.IgnoreCase),
				new Regex("(bu)s$", RegexOptions.IgnoreCase),
				new Regex("(buffal|tomat|potat)o$", RegexOptions.IgnoreCase),
				new Regex("([ti])um$", RegexOptions.IgnoreCase),
				new Regex("sis$", RegexOptions.IgnoreCase),
				new Regex("(?:([^f])fe|([lr])f)$", RegexOptions.IgnoreCase),
				new Regex("(hive)$", RegexOptions.IgnoreCase),
				new Regex("([^aeiouy]|qu)y$", RegexOptions.IgnoreCase),
				new Regex("(matr|vert|ind)(?:ix|ex)$", RegexOptions.IgnoreCase),
				new Regex("(x|ch|ss|sh)$", RegexOptions.IgnoreCase),
				new Regex("([m|l])ouse$", RegexOptions.IgnoreCase),
				new Regex("(quiz)$", RegexOptions.IgnoreCase),
				new Regex("s$", RegexOptions.IgnoreCase),
				new Regex("$", RegexOptions.IgnoreCase)
			};

		/// <summary>
		/// Entry N is the replacement for pluralizeRules[N]. "$1$2ves" serves both fe/f branches:
		/// "knife" gives group 1 "i" and an empty group 2, so it becomes "knives", while "wolf"
		/// gives group 2 "l" and becomes "wolves".
		/// </summary>
		protected static string[] pluralizeReplacementPatterns = new string[]
			{
				"$1en",
				"$1ople",
				"$1ren",
				"$1en",
				"$1es",
				"$1i",
				"$1es",
				"$1ses",
				"$1oes",
				"$1a",
				"ses",
				"$1$2ves",
				"$1s",
				"$1ies",
				"$1ices",
				"$1es",
				"$1ice",
				"$1zes",
				"s",
				"s"
			};

		/// <summary>
		/// Order matters here too: "movies" would match the general "([^aeiouy]|qu)ies$" rule and
		/// become "movy", so the "(m)ovies$" rule sits ahead of it. The last rule only strips a
		/// trailing "s", so a word with no "s" ending matches no rule.
		/// </summary>
		protected static Regex[] singularizeRules = new Regex[]
			{
				new Regex("(m)en$", RegexOptions.IgnoreCase),
				new Regex("(pe)ople$", RegexOptions.IgnoreCase),
				new Regex("(child)ren$", RegexOptions.IgnoreCase),
				new Regex("([ti])a$", RegexOptions.IgnoreCase),
				new Regex("((a)naly|(b)a|(d)iagno|(p)arenthe|(p)rogno|(s)ynop|(t)he)ses$", RegexOptions.IgnoreCase),
				new Regex("(hive)s$", RegexOptions.IgnoreCase),
				new Regex("(tive)s$", RegexOptions.IgnoreCase),
				new Regex("([lr])ves$", RegexOptions.IgnoreCase),
				new Regex("([^fo])ves$", RegexOptions.IgnoreCase),
				new Regex("(s)eries$", RegexOptions.IgnoreCase),
				new Regex("(m)ovies$", RegexOptions.IgnoreCase),
				new Regex("([^aeiouy]|qu)ies$", RegexOptions.IgnoreCase),
				new Regex("(cris|ax|test)es$", RegexOptions.IgnoreCase),
				new Regex("(x|ch|ss|sh)es$", RegexOptions.IgnoreCase),
				new Regex("([m|l])ice$", RegexOptions.IgnoreCase),
				new Regex("(bus)es$", RegexOptions.IgnoreCase),
				new Regex("(shoe)s$", RegexOptions.IgnoreCase),
				new Regex("(o)es$", RegexOptions.IgnoreCase),
				new Regex("(octop|vir)i$", RegexOptions.IgnoreCase),
				new Regex("(alias|status)es$", RegexOptions.IgnoreCase),
				new Regex("^(ox)en", RegexOptions.IgnoreCase),
				new Regex("(vert|ind)ices$", RegexOptions.IgnoreCase),
				new Regex("(matr)ices$", RegexOptions.IgnoreCase),
				new Regex("(quiz)zes$", RegexOptions.IgnoreCase),
				new Regex("s$", RegexOptions.IgnoreCase)
			};

		/// <summary>
		/// Entry N is the replacement for singularizeRules[N]. An empty string drops the matched
		/// "s", and "$1" keeps only the captured stem.
		/// </summary>
		protected static string[] singularizeReplacementPatterns = new string[]
			{
				"$1an",
				"$1rson",
				"$1",
				"$1um",
				"$1sis",
				"$1",
				"$1",
				"$1f",
				"$1fe",
				"$1eries",
				"$1ovie",
				"$1y",
				"$1is",
				"$1",
				"$1ouse",
				"$1",
				"$1",
				"$1",
				"$1us",
				"$1",
				"$1",
				"$1ex",
				"$1ix",
				"$1",
				""
			};

		/// <summary>
		/// Replace keeps the captured text's casing but adds lowercase literals. For example, "MAN"
		/// matches "(m)an$" with $1 = "M" and becomes "Men", while "city" first matches the y rule,
		/// with $1 = "t", and becomes "cities".
		/// </summary>
		public static string Pluralize(string stringToPluralize)
		{
			for (int a=0; a < pluralizeRules.Length; a++)
			{
				if (pluralizeRules[a].IsMatch(stringToPluralize))
				{
					return pluralizeRules[a].Replace(stringToPluralize, pluralizeReplacementPatterns[a]);
				}
			}
			throw new ArgumentException("Unable to match the input string to any pluralization rules.");
		}

		/// <summary>
		/// Since the rules need a plural-looking ending, an input with none, such as "sheep", falls
		/// through every rule and raises ArgumentException. "analyses" captures "analy" and becomes
		/// "analysis".
		/// </summary>
		public static string Singularize(string stringToSingularize)
		{
			for (int a=0; a < singularizeRules.Length; a++)
			{
				if (singularizeRules[a].IsMatch(stringToSingularize))
				{
					return singularizeRules[a].Replace(stringToSingularize, singularizeReplacementPatterns[a]);
				}
			}
			throw new ArgumentException("Unable to match the input string to any singularization rules.");
		}

		/// <summary>
		/// Inserts a space before every uppercase character after the first, so "FooBar" becomes
		/// "Foo Bar" and "ID" becomes "I D". An empty input throws from Substring.
		/// </summary>
		public static string DePascalCase(string pascalCasedString)
		{
			var returnString = new StringBuilder(pascalCasedString.Substring(0, 1));
			foreach (char charToConsider in pascalCasedString.Substring(1).ToCharArray())
			{
				if (Char.IsUpper(charToConsider))
				{
					returnString.Append(" ");
				}
				returnString.Append(charToConsider);
			}
			return returnString.ToString();
		}

		/// <summary>
		/// Drops every space and uppercases the character after it, leaving all other characters
		/// unchanged, so "hello big world" becomes "HelloBigWorld". Runs of spaces count as one. An
		/// empty input throws from Substring.
		/// </summary>
		public static string PascalCase(string input)
		{
			var returnString = new StringBuilder(input.Substring(0, 1).ToUpper());
			bool lookingForUpper = false;
			foreach (char charToConsider in input.Substring(1).ToCharArray())
			{
				if (charToConsider== ' ')
				{
					lookingForUpper = true;
				}
				else if (lookingForUpper)
				{
					returnString.Append(Char.ToUpper(charToConsider));
					lookingForUpper = false;
				}
				else 
				{
					returnString.Append(charToConsider);
				}
			}
			return returnString.ToString();
		}
	}
}
