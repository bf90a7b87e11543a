/*
 * Parses a free-text search query into a two-level tree of ExpressionGroup objects: a root whose
 * children are groups, each holding leaf terms combined by that group's operator. Tokenize resets
 * the shared cursor, then calls ReadNextToken, which consumes one token and reports its kind. For
 * quotes, negation and $ arguments the loop goes on with ReadValue, ReadArgumentExpression and
 * ReadOperator, each continuing from the same cursor. Adjacent words are implicitly ORed, and
 * "and" binds tighter by pulling the previous term into an And group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Welronix.Remote.Search
{
    public class SearchExpression
    {
        /// <summary>
        /// Node of the parsed tree. Groups use Operator and ChildExpressions; leaves use
        /// EntityType, Field, Query, Exact and Operator. Leaves from plain or quoted words keep the
        /// default Or, while negated and $ leaves carry Equals or NotEquals.
        /// </summary>
        public class ExpressionGroup
        {
            public EntityType EntityType { get; set; }
            public String Field { get; set; }
            public String Query { get; set; }
            /// <summary>
            /// Set only for terms enclosed in double quotes.
            /// </summary>
            public bool Exact;
            public Operator Operator { get; set; } = Operator.Or;
            public List<ExpressionGroup> ChildExpressions { get; } = new List<ExpressionGroup>();
        }

        #region Helper types
        private enum ExpressionToken
        {
            Unknown,
            Error,
            And,
            Or,
            Not,
            Value,
            LightQuote,
            StrongQuote,
            ArgumentPrefix
        }

        /// <summary>
        /// Result of ReadValue: the term text, and whether it came from double quotes. A default
        /// instance, with empty Content and not strong, means nothing was left to read.
        /// </summary>
        private class Value
        {
            public String Content = String.Empty;
            public bool IsStrong;
        }
        public enum Operator
        {
            Equals,
            NotEquals,
            And,
            Or
        }
        #endregion

        #region Constants
        private const char ArgumentPrefix = '$';
        private const string AndString = "and";
        private const string OrString = "or";
        private const string NotString = "not";
        private const string NotEqualsString = "!=";
        private const char LightQuoteSymbol = '\'';
        private const char StrongQuoteSymbol = '"';
        private const char EqualsSymbol = '=';
        private const char WhitespaceSymbol = ' ';
        private const char NegationSymbol = '!';
        private const char ArgumentSeparatorSymbol = '.';
        #endregion

        /// <summary>
        /// Cursor into _query shared by every reader method. Each reader advances it past what it
        /// consumed, and Tokenize resets it, so one instance cannot parse two queries at the same
        /// time.
        /// </summary>
        private int _currentIndex;
        private string _query;

        /// <summary>
        /// Returns true for any input; the argument is never examined.
        /// </summary>
        public static bool IsComplex(String s)
        {
            return true;
        }

        public ExpressionGroup Tokenize(String s)
        {
            // Trimming keeps the cursor from starting on whitespace, and keeps trailing spaces
            // from producing an extra implicit Or at the end.
            this._query = s.Trim();
            _currentIndex = 0;

            // Defining some variables.
            ExpressionGroup main = new ExpressionGroup();
            // main is the OR of its child groups. current is the group that receives new terms,
            // and it starts as an Or group.
            ExpressionGroup current = new ExpressionGroup();
            main.ChildExpressions.Add(current);
            ExpressionToken lastToken = ExpressionToken.Unknown;
            var tokenValue = "";
            var thisToken = ExpressionToken.Unknown;


            // Exceptions from the readers are swallowed below, so a malformed query returns the
            // terms parsed before the failure instead of an error.
            try
            {
                // Worked example for "a b and c": a and b go into the first Or group, "and" moves
                // b into a new And group, and c joins that group, giving main = { Or(a), And(b, c)
                // }.
                for (; _currentIndex < _query.Length || lastToken == ExpressionToken.Error; lastToken = thisToken)
                {
                    thisToken = ReadNextToken(out tokenValue);

                    switch (thisToken)
                    {
                        case ExpressionToken.Value:
                            current.ChildExpressions.Add(new ExpressionGroup() { EntityType = EntityType.All, Query = tokenValue, });
                            break;

                        case ExpressionToken.LightQuote:
                        case ExpressionToken.StrongQuote:
                            // ReadNextToken has already consumed the quote. Stepping back lets
                            // ReadValue see the opening quote and read up to the matching closing
                            // one.
                            _currentIndex--;
                            var value = ReadValue();
                            current.ChildExpressions.Add(new ExpressionGroup() { EntityType = EntityType.All, Query = value.Content, Exact = thisToken == ExpressionToken.StrongQuote });
                            break;

                        case ExpressionToken.Not:
                            // Handles both "!x" and "not x". The following value becomes a
                            // NotEquals leaf, exact only if it was double-quoted.
                            value = ReadValue();
                            current.ChildExpressions.Add(new ExpressionGroup() { EntityType = EntityType.All, Query = value.Content, Exact = value.IsStrong, Operator = Operator.NotEquals });
                            break;

                        case ExpressionToken.ArgumentPrefix:
                            // Order matters: the argument name, then the operator, then the value,
                            // each read from where the previous reader left the cursor. For "$t.f
                            // = 'x'" this gives EntityType parsed from "t", Field "f" and Query
                            // "x".
                            var argument = ReadArgumentExpression();
                            var operatorType = ReadOperator();
                            value = ReadValue();
                            current.ChildExpressions.Add(new ExpressionGroup() { EntityType = argument.Item1, Field = argument.Item2, Query = value.Content, Exact = value.IsStrong, Operator = operatorType });
                            break;

                        case ExpressionToken.And:
                            // If current is empty, we can change this expression to and (last)
                            if (current.ChildExpressions.Count < 2 || current.Operator == Operator.And)
                            {
                                current.Operator = Operator.And;
                            }
                            else
                            {
                                // Otherwise we must group it together.
                                ExpressionGroup old = current;
                                current = new ExpressionGroup() { Operator = Operator.And };
                                var last = old.ChildExpressions.Last();
                                old.ChildExpressions.Remove(last);
                                current.ChildExpressions.Add(last);
                                main.ChildExpressions.Add(current);
                            }
                            break;

                        case ExpressionToken.Or:
                            // After an And group, an Or starts a fresh Or group so that later
                            // terms are not ANDed in. Inside an Or group nothing changes.
                            if (current.Operator == Operator.And)
                            {
                                current = new ExpressionGroup();
                                main.ChildExpressions.Add(current);
                            }
                            //If there is a space, that means there is an 'Or' expression.
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return main;
        }

        private ExpressionToken ReadNextToken(out String tokenValue)
        {
            tokenValue = String.Empty;

            // A space not followed by "and" counts as an implicit Or. Each call consumes one
            // space, so a run of spaces gives several Or tokens, which Tokenize treats the same as
            // one.
            if (_query[_currentIndex] == WhitespaceSymbol && !_query.Substring(_currentIndex).TrimStart().ToLower().StartsWith(AndString))
            {
                //Implicit or.
                _currentIndex++;
                return ExpressionToken.Or;
            }

            MoveThroughWhiteSpaces();
            var stringValue = new StringBuilder();

            // Builds up a word until a space or the end of the query. Quote, $ and ! are tokens
            // only at the start of a word; inside a word the break falls through and appends them
            // literally.
            while (_currentIndex < _query.Length)
            {
                var currentChar = _query[_currentIndex];

                switch (currentChar)
                {
                    case LightQuoteSymbol:
                        if (stringValue.Length > 0)
                            break;
                        _currentIndex++;
                        return ExpressionToken.LightQuote;

                    case StrongQuoteSymbol:
                        if (stringValue.Length > 0)
                            break;
                        _currentIndex++;
                        return ExpressionToken.StrongQuote;

                    case ArgumentPrefix:
                        if (stringValue.Length > 0)
                            break;
                        _currentIndex++;
                        return ExpressionToken.ArgumentPrefix;

                    // For a plain word the space itself is not consumed, so the next call sees it
                    // and reports the implicit Or. After a keyword, the following spaces are
                    // skipped.
                    case WhitespaceSymbol:
                        tokenValue = stringValue.ToString();
                        var result = ExpressionToken.Value;

                        if (String.Equals(tokenValue, NotString, StringComparison.OrdinalIgnoreCase))
                        {
                            MoveThroughWhiteSpaces();
                            result = ExpressionToken.Not;
                        }

                        if (String.Equals(tokenValue, AndString, StringComparison.OrdinalIgnoreCase))
                        {
                            MoveThroughWhiteSpaces();
                            result = ExpressionToken.And;
                        }

                        if (String.Equals(tokenValue, OrString, StringComparison.OrdinalIgnoreCase))
                        {
                            MoveThroughWhiteSpaces();
                            result = ExpressionToken.Or;
                        }

                        return result;

                    case NegationSymbol:
                        if (stringValue.Length > 0)
                            break;
                        _currentIndex++;
                        return ExpressionToken.Not;
                }

                stringValue.Append(_query[_currentIndex]);
                _currentIndex++;
            }

            // The end of the query was reached, so the last word is a Value even if it reads
            // "and", "or" or "not". Keywords are recognized only before a space.
            tokenValue = stringValue.ToString();
            return ExpressionToken.Value;
        }

        private void MoveThroughWhiteSpaces()
        {
            // The number of leading whitespace characters is the length that TrimStart removes
            // from the remainder.
            var noOfWhiteSpaces = _query.Substring(_currentIndex).Length - _query.Substring(_currentIndex).TrimStart().Length;
            _currentIndex += noOfWhiteSpaces;
        }

        private Tuple<EntityType, String> ReadArgumentExpression()
        {
            // We have read argument char probably. Time to read the argument itself.
            var noWhiteSpaces = _query.Substring(_currentIndex).Length - _query.Substring(_currentIndex).TrimStart().Length;
            _currentIndex += noWhiteSpaces;

            var sub = _query.Substring(_currentIndex);
            // The argument ends at the first "=" or "!=". A missing "!=" becomes Int32.MaxValue so
            // that Math.Min picks "=", and the minimum is negative only when no "=" exists at all.
            // For "name!=x", "!=" is at 4 and "=" at 5, so the argument is "name".
            var indexOfEquals = sub.IndexOf(EqualsSymbol);
            var indexOfNotEquals = sub.IndexOf(NotEqualsString, StringComparison.OrdinalIgnoreCase);
            indexOfNotEquals = indexOfNotEquals < 0 ? Int32.MaxValue : indexOfNotEquals;
            var indexOfEndArgument = Math.Min(indexOfEquals, indexOfNotEquals);

            if (indexOfEndArgument < 0)
            {
                _currentIndex = _query.Length;
                return new Tuple<EntityType, String>(EntityType.Unknown, String.Empty);
            }
            var argument = sub.Substring(0, indexOfEndArgument).Trim();
            // Advances by the trimmed length, which leaves any spaces between the name and the
            // operator for ReadOperator to skip.
            _currentIndex += argument.Length;
            var splitted = argument.Split(new char[] { ArgumentSeparatorSymbol }, StringSplitOptions.RemoveEmptyEntries);
            // Without a dot, the whole name is the field and applies to EntityType.All. With more
            // than two dotted parts, only the first two are used.
            if (splitted.Length < 2)
                return new Tuple<EntityType, string>(EntityType.All, splitted[0]);

            try
            {
                return new Tuple<EntityType, string>((EntityType)Enum.Parse(typeof(EntityType), splitted[0], true), splitted[1]);
            }
            catch (Exception)
            {
            }
            // The entity type did not parse. The cursor moves to the operator so that ReadOperator
            // and ReadValue still consume the rest of the term, which then carries Unknown and an
            // empty field.
            _currentIndex += indexOfEndArgument - argument.Length;
            return new Tuple<EntityType, String>(EntityType.Unknown, String.Empty);
        }

        /// <summary>
        /// Expects the operator at the cursor, where ReadArgumentExpression leaves it. It searches
        /// ahead but advances only by the operator's length, not by its offset.
        /// </summary>
        private Operator ReadOperator()
        {
            //Read operator, only = or !=
            var noWhiteSpaces = _query.Substring(_currentIndex).Length - _query.Substring(_currentIndex).TrimStart().Length;
            _currentIndex += noWhiteSpaces;

            var sub = _query.Substring(_currentIndex);
            var indexOfEquals = sub.IndexOf(EqualsSymbol);
            var indexOfNotEquals = sub.IndexOf(NotEqualsString, StringComparison.OrdinalIgnoreCase);
            indexOfNotEquals = indexOfNotEquals < 0 ? Int32.MaxValue : indexOfNotEquals;
            var indexOfEndOperator = Math.Min(indexOfEquals, indexOfNotEquals);

            // With no "=" ahead, Equals is returned and nothing beyond the whitespace is consumed.
            if (indexOfEndOperator < 0)
            {
                return Operator.Equals;
            }

            // In "!=" the "=" sits one position after the "!", so a leading "!=" fails this test
            // and yields NotEquals.
            if (indexOfEquals < indexOfNotEquals)
            {
                _currentIndex += EqualsSymbol.ToString().Length;
                return Operator.Equals;
            }

            _currentIndex += NotEqualsString.Length;
            return Operator.NotEquals;
        }

        private Value ReadValue()
        {
            //Read the value.
            var noWhiteSpaces = _query.Substring(_currentIndex).Length - _query.Substring(_currentIndex).TrimStart().Length;
            _currentIndex += noWhiteSpaces;

            var sub = _query.Substring(_currentIndex);

            // An exhausted query yields a default Value.
            if (_currentIndex >= _query.Length)
                return new Value();

            if (sub[0] == LightQuoteSymbol || sub[0] == StrongQuoteSymbol)
            {
                var light = sub[0] == LightQuoteSymbol;
                var tmpValue = sub.Substring(1);
                // Reads up to the next quote of the same kind, so the other kind may appear
                // inside; an apostrophe within double quotes stays part of one value. An unclosed
                // quote takes the rest of the query.
                var indexEnd = tmpValue.IndexOf(light ? LightQuoteSymbol : StrongQuoteSymbol);

                if (indexEnd < 0)
                {
                    _currentIndex = _query.Length;
                    return new Value() { Content = tmpValue, IsStrong = !light };
                }

                // Skips the opening quote, the content and the closing quote. For "'ab' c",
                // indexEnd is 2 and the cursor moves 4, leaving it on the space.
                _currentIndex += indexEnd + 2;
                return new Value() { Content = tmpValue.Substring(0, indexEnd), IsStrong = !light };
            }

            var indexOfWhiteSpace = sub.IndexOf(WhitespaceSymbol);
            if (indexOfWhiteSpace < 0)
            {
                _currentIndex = _query.Length;
                return new Value() { Content = sub };
            }

            // The terminating space is consumed, so ReadNextToken reports no implicit Or between a
            // value read here and the next word.
            _currentIndex += indexOfWhiteSpace + 1;
            return new Value() { Content = sub.Substring(0, indexOfWhiteSpace) };
        }
    }
}
