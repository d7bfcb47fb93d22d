/*
 * Turns a comma-separated flow text such as "a,(b,c),d" into a Flow, where each comma-separated
 * item is one stage and a parenthesised group lists several identifiers in a single stage.
 * TryParseFlowDefinition resets the cursor, state and stage list, then loops:
 * DetermineParsingStateAtNextToken says what the next character allows from the current state, and
 * control passes to ReadStageAsSimpleIdentifier or ReadStageAsIdentifierGroup. Those readers
 * advance _position, set _state for the next lookahead and each append one stage to _flowStages,
 * which is finally handed to FlowStagesToStepsConverter. Any reader failure is returned at once
 * and leaves the out flow null.
 */
using System;
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.DataFlowParser
{
    /// <summary>
    /// Outcome of TryParseFlowDefinition; only Success comes with a Flow, and Empty is returned for
    /// text that is blank once spaces are stripped.
    /// </summary>
    enum ParseResult
    {
        Success,
        Empty,
        MissingSeparator,
        NestedGroup,
        GroupNotClosed,
        EmptyGroup,
        SyntaxError,
        InvalidGroup,
        InvalidId,
    };

    /// <summary>
    /// Keeps the cursor, state and collected stages in fields that every TryParseFlowDefinition
    /// call resets, so the same instance can parse its text again.
    /// </summary>
    class DataFlowParser
    {
        // This is a hand-rolled recursive descent state machine parser because it made for 
        // quite simple code (because of the simple grammar) and a clean serial path through the code.
        // Why not a straightforward regex parser? The parsing code is also responsible for error reporting (like erroring if a group in a flow
        // contained two identifiers).

        // We need a few things (note: bounds checking is done in those (private, simple)
        // functions for readability). Invalid characters are are remembered as tokens for future reporting because
        // they sometimes form valid identifiers when joined together.
        // - GetTokenTypeOfNextCharacter: gets the next token type. 
        // - DetermineParsingStateAtNextToken: determines what to do with the token. For example, if you see an identifier at the end of the stage (i.e. following a
        // separator or start group token, then parse the stage as a simple id).
        // Then this main loop handles the token. The token handlers read tokens and verify their expectation of a correct stage.
        // The loop continues until success, or an error result is returned (which happens when the handlers fail upon reading the tokens in a manner
        // which indicates a user error).

        #region Tokens
        private static class Tokens
        {
            /// <summary>
            /// These are constants so GetTokenTypeOfNextCharacter can use them as switch case
            /// labels; the IndexOf searches for ',' and ')' use them too.
            /// </summary>
            public const Char Separator = ',';
            public const Char StartGroup = '(';
            public const Char EndGroup = ')';
        };
        #endregion

        /// <summary>
        /// Category of the single character after _position, as returned by
        /// GetTokenTypeOfNextCharacter; End means _position is already on the last character.
        /// </summary>
        enum TokenType
        {
            Identifier,
            Separator,
            StartGroup,
            EndGroup,
            End,
            InvalidToken,
        };

        /// <summary>
        /// Serves both as the parser's stored position in the grammar and as the transition
        /// DetermineParsingStateAtNextToken reports; AtEnd and Invalid stop both reading loops.
        /// </summary>
        enum ParsingState
        {
            Starting,
            ReadingIdentifier,
            ReadingSeparator,
            ReadingIdentifierInGroup,
            ReadingSeparatorInGroup,
            ReadingStartGroup,
            ReadingEndGroup,
            AtEnd,
            Invalid,
        }

        /// <summary>
        /// Text with surrounding whitespace trimmed and every space removed, so "a, b" and "a,b"
        /// parse alike.
        /// </summary>
        String _flowDefinition;
        /// <summary>
        /// Index of the last character consumed; it starts at -1, so the next character examined is
        /// always at _position + 1.
        /// </summary>
        int _position;
        /// <summary>
        /// Last valid index of _flowDefinition, clamped to 0; for "a,b" it is 2.
        /// </summary>
        int MaxPosition { get; set; }
        ParsingState _state;

        /// <summary>
        /// Stages in order, each a one-element array for a simple identifier or the list built for
        /// a group.
        /// </summary>
        List<IEnumerable<String>> _flowStages;

        #region public interface

        public DataFlowParser(String flowDefinition)
        {
            if (flowDefinition == null)
            {
                throw new ArgumentNullException("flowDefinition");
            }
            // Trim removes any surrounding whitespace but Replace removes only the space
            // character, so an inner tab survives and is later classified as InvalidToken.
            _flowDefinition = flowDefinition.Trim().Replace(" ", String.Empty);
            MaxPosition = Math.Max(0, _flowDefinition.Length - 1);
        }

        /// <summary>
        /// Returns Success and a Flow only when the whole text parses; for example "a,(b,c)" yields
        /// the stages [a] and [b,c].
        /// </summary>
        public ParseResult TryParseFlowDefinition(out Flow flow)
        {
            flow = null;
            // Starting one before index 0 makes the first lookahead read the first character.
            _position = -1;
            _state = ParsingState.Starting;
            _flowStages = new List<IEnumerable<string>>();

            // This check must come before the loop: with empty text MaxPosition is still 0, so the
            // lookahead would index past the string.
            if (_flowDefinition.Length == 0)
            {
                // empty flow is valid at this stage.
                return ParseResult.Empty;
            }

            // Each pass consumes one whole stage; the readers leave _state at ReadingSeparator
            // when a comma follows the stage or AtEnd when the text is used up, which ends the
            // loop.
            while (_state != ParsingState.Invalid && _state != ParsingState.AtEnd)
            {
                // At a stage boundary only ReadingIdentifier and ReadingStartGroup start a stage.
                var tokenType = DetermineParsingStateAtNextToken();
                ParseResult parseResult = ParseResult.Success;
                switch (tokenType)
                {
                    case ParsingState.ReadingIdentifier:
                        parseResult = ReadStageAsSimpleIdentifier();
                        if (parseResult != ParseResult.Success)
                        {
                            return parseResult;
                        }
                        break;
                    case ParsingState.ReadingStartGroup:
                        parseResult = ReadStageAsIdentifierGroup();
                        if (parseResult != ParseResult.Success)
                        {
                            return parseResult;
                        }
                        break;
                    case ParsingState.AtEnd:
                        _state = ParsingState.AtEnd;
                        break;
                    // Any other transition, such as a leading ')', two commas in a row or a
                    // trailing comma as in "a,", becomes SyntaxError.
                    default:
                        return ParseResult.SyntaxError;
                }
            }

            // At least one stage has been stored here, because the loop only stops without
            // returning after a reader added its stage; this satisfies the Flow constructor's
            // non-empty check.
            flow = new Flow(FlowStagesToStepsConverter.Convert(_flowStages));

            return ParseResult.Success;
        }

        #endregion

        #region states
        /// <summary>
        /// Reads one parenthesised stage, entered with _position just before '('. It returns with
        /// _position on the comma after ')' and state ReadingSeparator, or on the final ')' with
        /// state AtEnd. Example: for "(a,b),c" it reads "a" up to the comma at 2, "b" up to ')' at
        /// 4, sees the comma at 5, stores [a,b] and leaves _position at 5.
        /// </summary>
        private ParseResult ReadStageAsIdentifierGroup()
        {
            var set = new List<string>();

            // skip over the start group token
            _position++;
            // With this state the first lookahead accepts only an identifier, so "()" and "((a))"
            // fail as InvalidGroup.
            _state = ParsingState.ReadingStartGroup;

            while (_state != ParsingState.Invalid && _state != ParsingState.AtEnd)
            {
                var tokenType = DetermineParsingStateAtNextToken();
                // After each identifier _state is ReadingSeparatorInGroup or ReadingEndGroup, so
                // the next lookahead allows another identifier after a comma, or a comma after
                // ')'.
                if (tokenType == ParsingState.ReadingIdentifierInGroup)
                {
                    string identifier = String.Empty;
                    var parseResult = ReadIdentifierInGroup(out identifier);

                    if (parseResult != ParseResult.Success)
                    {
                        return parseResult;
                    }

                    // add to the output list
                    set.Add(identifier);
                }
                else if (tokenType == ParsingState.ReadingSeparator)
                {
                    // A comma is reported here only from the ReadingEndGroup state, right after
                    // ')', and it closes the stage.
                    if (set.Count == 0)
                    {
                        _state = ParsingState.Invalid;
                        return ParseResult.EmptyGroup;
                    }
                    // Consumes the comma so the main loop's lookahead starts on the next stage's
                    // first character.
                    _position++;
                    _flowStages.Add(set);
                    _state = ParsingState.ReadingSeparator;
                    return ParseResult.Success;
                }
                else
                {
                    // Any other transition, such as an identifier or '(' directly after ')', or a
                    // character that cannot start an identifier, rejects the group.
                    _state = ParsingState.Invalid;
                    return ParseResult.InvalidGroup;
                }
            }

            // The loop ends without returning only when ReadIdentifierInGroup set AtEnd because
            // ')' is the last character, so the group is stored as the final stage.
            if (_state == ParsingState.AtEnd)
            {
                _flowStages.Add(set);
                return ParseResult.Success;
            }
            _state = ParsingState.Invalid;
            return ParseResult.InvalidGroup;
        }

        /// <summary>
        /// Reads one identifier inside a group, starting after '(' or an in-group comma, and ends
        /// it at whichever of the next ',' or ')' comes first. It sets _state for the following
        /// lookahead and moves _position onto that delimiter. Example: in "(ab,c)" from _position 0
        /// it finds ',' at 3 and ')' at 5, takes "ab" and leaves _position at 3.
        /// </summary>
        private ParseResult ReadIdentifierInGroup(out string identifier)
        {
            // start on the character after the start group token or a separator
            var identifierStartCharacterIndex = _position + 1;
            var identifierEndCharacterIndex = identifierStartCharacterIndex;

            var nextSeparatorPosition = _flowDefinition.IndexOf(Tokens.Separator, identifierStartCharacterIndex);
            var nextEndGroupPosition = _flowDefinition.IndexOf(Tokens.EndGroup, identifierStartCharacterIndex);

            identifier = null;

            // No ')' anywhere ahead, as in "(a,b", means the group cannot close; identifier stays
            // null and _position and _state are left unchanged.
            if (nextEndGroupPosition == -1)
            {
                return ParseResult.GroupNotClosed;
            }

            // A comma after the ')' belongs to a later stage, so the identifier runs to ')'. A
            // missing comma (-1) never exceeds a found index, so it falls to the next branch.
            if (nextSeparatorPosition > nextEndGroupPosition)
            {
                identifierEndCharacterIndex = nextEndGroupPosition;
                _state = ParsingState.ReadingEndGroup;
            }
            else if (nextSeparatorPosition == -1)
            {
                // No comma remains, so the identifier runs to ')' and parsing finishes if that ')'
                // is the final character.
                identifierEndCharacterIndex = nextEndGroupPosition;
                // Text after the ')' is left for the group's next lookahead, which refuses it.
                _state = nextEndGroupPosition == MaxPosition ? ParsingState.AtEnd : ParsingState.ReadingEndGroup;
            }
            else
            {
                // The comma comes first, so another identifier in this group follows.
                identifierEndCharacterIndex = nextSeparatorPosition;
                _state = ParsingState.ReadingSeparatorInGroup;
            }

            identifier = _flowDefinition.Substring(identifierStartCharacterIndex, identifierEndCharacterIndex - identifierStartCharacterIndex);
            // Moving by length plus one lands on the delimiter, since _position was one before the
            // identifier's first character.
            _position = _position + identifier.Length + 1;

            // Cursor and state are already advanced, but the caller returns this result at once,
            // so they are not used further.
            if (!Parser.IsValidId(identifier))
            {
                return ParseResult.InvalidId;
            }

            return ParseResult.Success;
        }

        /// <summary>
        /// Reads a stage that is a single identifier, running from the character after _position to
        /// the next comma or the end of text, and stores it as a one-element stage. Example: in
        /// "a,b" from -1 it takes "a" and leaves _position on the comma at 1 with state
        /// ReadingSeparator.
        /// </summary>
        private ParseResult ReadStageAsSimpleIdentifier()
        {
            // start on the character after the separator
            var identifierStartCharacterIndex = _position + 1;

            // Parentheses are not delimiters here, so "a)" or "a(b" is taken as one identifier and
            // rejected by IsValidId.
            var nextSeparatorPosition = _flowDefinition.IndexOf(Tokens.Separator, identifierStartCharacterIndex);

            string identifier;
            if (nextSeparatorPosition == -1)
            {
                identifier = _flowDefinition.Substring(identifierStartCharacterIndex);
                // The rest of the text is consumed, which ends the main loop after this stage is
                // stored.
                _position = MaxPosition;
                _state = ParsingState.AtEnd;
            }
            else
            {
                identifier = _flowDefinition.Substring(identifierStartCharacterIndex, nextSeparatorPosition - identifierStartCharacterIndex);
                _position = _position + identifier.Length + 1;
                _state = ParsingState.ReadingSeparator;
            }

            // The lookahead checked only the first character, so "a$b" gets this far and is
            // rejected here as InvalidId.
            if (!Parser.IsValidId(identifier))
            {
                return ParseResult.InvalidId;
            }

            _flowStages.Add(new[] { identifier });

            return ParseResult.Success;
        }
        #endregion states

        #region Helper methods
        /// <summary>
        /// Maps the stored _state and the type of the next character to the state reading it would
        /// lead to, without changing _state or _position. The allowed pairs encode the grammar: a
        /// stage starts with an identifier or '(', a group holds identifiers separated by commas
        /// and closed by ')', and a stage is followed by a comma or the end. Every other pair
        /// yields Invalid.
        /// </summary>
        private ParsingState DetermineParsingStateAtNextToken()
        {
            var tokenType = GetTokenTypeOfNextCharacter();

            switch (_state)
            {
                case ParsingState.Starting:
                    if (tokenType == TokenType.Identifier)
                    {
                        return ParsingState.ReadingIdentifier;
                    }
                    else if (tokenType == TokenType.StartGroup)
                    {
                        return ParsingState.ReadingStartGroup;
                    }
                    return ParsingState.Invalid;
                case ParsingState.ReadingIdentifier:
                    if (tokenType == TokenType.Separator)
                    {
                        return ParsingState.ReadingSeparator;
                    }
                    else if (tokenType == TokenType.End)
                    {
                        return ParsingState.AtEnd;
                    }
                    return ParsingState.Invalid;
                case ParsingState.ReadingSeparator:
                    if (tokenType == TokenType.Identifier)
                    {
                        return ParsingState.ReadingIdentifier;
                    }
                    else if (tokenType == TokenType.StartGroup)
                    {
                        return ParsingState.ReadingStartGroup;
                    }
                    return ParsingState.Invalid;
                // Only an identifier may follow '(', which rules out empty and nested groups.
                case ParsingState.ReadingStartGroup:
                    if (tokenType == TokenType.Identifier)
                    {
                        return ParsingState.ReadingIdentifierInGroup;
                    }
                    return ParsingState.Invalid;
                case ParsingState.ReadingIdentifierInGroup:
                    if (tokenType == TokenType.Separator)
                    {
                        return ParsingState.ReadingSeparatorInGroup;
                    }
                    else if (tokenType == TokenType.EndGroup)
                    {
                        return ParsingState.ReadingEndGroup;
                    }
                    return ParsingState.Invalid;
                case ParsingState.ReadingSeparatorInGroup:
                    if (tokenType == TokenType.Identifier)
                    {
                        return ParsingState.ReadingIdentifierInGroup;
                    }
                    return ParsingState.Invalid;
                // After ')' the stage must be followed by a comma or the end of text.
                case ParsingState.ReadingEndGroup:
                    if (tokenType == TokenType.Separator)
                    {
                        return ParsingState.ReadingSeparator;
                    }
                    else if (tokenType == TokenType.End)
                    {
                        return ParsingState.AtEnd;
                    }
                    return ParsingState.Invalid;
                // Terminal states map to themselves.
                case ParsingState.AtEnd:
                    return ParsingState.AtEnd;
                case ParsingState.Invalid:
                    return ParsingState.Invalid;
                default:
                    return ParsingState.Invalid;
            }
        }

        /// <summary>
        /// Classifies the character at _position + 1, or returns End once that index passes
        /// MaxPosition; the cursor is not moved.
        /// </summary>
        private TokenType GetTokenTypeOfNextCharacter()
        {
            var tokenPosition = _position + 1;
            if (tokenPosition > this.MaxPosition)
            {
                return TokenType.End;
            }
            var nextCharacter = _flowDefinition[tokenPosition];
            switch (nextCharacter)
            {
                case Tokens.StartGroup:
                    return TokenType.StartGroup;
                case Tokens.EndGroup:
                    return TokenType.EndGroup;
                case Tokens.Separator:
                    return TokenType.Separator;
                default:
                    // A single letter, digit or hyphen counts as the start of an identifier; any
                    // other character is InvalidToken.
                    if (IsValidIdentifierCharacter(nextCharacter))
                    {
                        return TokenType.Identifier;
                    }
                    return TokenType.InvalidToken;
            }
        }

        /// <summary>
        /// Runs the whole-identifier pattern on a one-character string, so character and identifier
        /// checks share one rule.
        /// </summary>
        private bool IsValidIdentifierCharacter(Char candidateCharacter)
        {
            return Parser.IsValidId(candidateCharacter.ToString());
        }
        #endregion
    }
}
