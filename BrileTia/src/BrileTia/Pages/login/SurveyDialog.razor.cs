/*
 * Renders a survey as a modal dialog and sends the user's answers through the API client. On
 * initialization each question of the SurveyForUser parameter is paired with a fresh
 * SurveyUserAnswer, and that list is the state read and changed by rendering, the click and input
 * handlers, validation and submission. Answers are strings whose format depends on the question
 * type: a comma-joined list for checkboxes, one value for radios, a rating key that may carry a
 * "|hovered key" suffix, or free text, with the "other" choice stored as "other-<text>". Switching
 * language refetches the survey and rebuilds the list with empty answers. Submission runs only
 * when IsFormInvalid is false; it normalizes the answers, posts them, then raises
 * CloseSurveyDialog with true.
 */
using API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;

namespace BrileTia.Pages.login
{
    public class SurveyDialog : ComponentBase
    {
        /// <summary>
        /// Supplies the client and the sessionID sent with each survey request.
        /// </summary>
        [Inject]
        private ApiService api { get; set; }

        [Parameter]
        public SurveyForUser SurveyForUser { get; set; } = new SurveyForUser();

        /// <summary>
        /// Invoked with true only after a successful call to ApiSurveysSubmitAsync.
        /// </summary>
        [Parameter]
        public EventCallback<bool> CloseSurveyDialog { get; set; }

        /// <summary>
        /// Assigned in OnInitializedAsync and used later by SendSurvey and OnLanguageChange, so
        /// neither may run before initialization.
        /// </summary>
        API.Client client;

        /// <summary>
        /// One entry per question, holding the question and the answer being built for it; the
        /// handlers change Item2.Answer on these entries, and validation and submission read them.
        /// </summary>
        private List<(SurveyQuestion, SurveyUserAnswer)> _surveyQuestionsAnswers = new();

        /// <summary>
        /// The type markers are matched as case-insensitive substrings of QuestionType, so a single
        /// type string can select several render blocks.
        /// </summary>
        private const string CheckboxType = "checkbox";
        private const string RadioType = "radio";
        private const string RatingType = "rating";
        private const string TextType = "text";
        /// <summary>
        /// Used both as the option key passed to the select handlers and as the prefix of the
        /// stored "other-&lt;text&gt;" entry.
        /// </summary>
        private const string OtherOption = "other";

        /// <summary>
        /// Labels shown next to the "other" checkbox or radio, chosen by the current language.
        /// </summary>
        private const string OtherQuestionTypeEnglish = "Other";
        private const string OtherQuestionTypePolish = "Inne";

        private const string LanguageEnglish = "en";
        private const string LanguagePolish = "pl";
        /// <summary>
        /// Toggled between the two codes by OnLanguageChange; it filters the questions that are
        /// rendered and selects the header and footer text.
        /// </summary>
        private string _language = LanguageEnglish;

        protected override async Task OnInitializedAsync()
        {
            client = api.getClient();
            // Sorting by the type string groups questions of the same type; each answer starts
            // with only SurveyQuestionId set, so its Answer is null until the user acts.
            _surveyQuestionsAnswers = SurveyForUser?.Questions
                .OrderBy(x => x.QuestionType)
                .Select(x => (x, new SurveyUserAnswer() { SurveyQuestionId = x.Id }))
                .ToList();
            await base.OnInitializedAsync();
        }

        private async Task SendSurvey()
        {
            // Rechecked here even though the button is disabled, because the form's onsubmit also
            // calls this method.
            if (!IsFormInvalid())
            {
                foreach (var questionAnswer in _surveyQuestionsAnswers)
                {
                    if (IsQuestionType(RatingType, questionAnswer.Item1))
                    {
                        // A rating answer may still carry a hover suffix; the segment after the
                        // last "|" is kept, so "3|5" is sent as "5" and "4" stays "4".
                        questionAnswer.Item2.Answer = questionAnswer.Item2.Answer?.Split("|").LastOrDefault();
                    }

                    // Each answer is sent with Id and SurveyUserId set to 0, while the
                    // SurveyQuestionId set at creation is kept.
                    questionAnswer.Item2.Id = 0;
                    questionAnswer.Item2.SurveyUserId = 0;
                }

                await client.ApiSurveysSubmitAsync(api.sessionID, new SurveyUserResponse()
                {
                    SurveyId = SurveyForUser.Survey.Id,
                    Answers = _surveyQuestionsAnswers.Select(x => x.Item2).ToList()
                });

                // Raised only after the submit call completes; if the call throws, the dialog is
                // not closed.
                await CloseSurveyDialog.InvokeAsync(true);
            }
        }

        /// <summary>
        /// By default this is a substring test, so a type containing both "radio" and "text" passes
        /// both checks; pass equal = true to require an exact match, which is how pure text
        /// questions get the textarea.
        /// </summary>
        private bool IsQuestionType(string type, SurveyQuestion question, bool equal = false)
        {
            if (!equal)
            {
                return question.QuestionType.Contains(type, StringComparison.OrdinalIgnoreCase);
            }

            return question.QuestionType.Equals(type, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checkbox answers are kept as one comma-joined string, e.g. "A,B,other-note". A click
        /// toggles the option. If a list entry equal to the option (for "other", its "other-..."
        /// entry) is already present, it is removed. Otherwise the option is appended.
        /// </summary>
        private void OnCheckboxSelect((SurveyQuestion, SurveyUserAnswer) questionAnswer, string? optionSelected)
        {
            // Entries are compared whole, so an option whose text appears inside another selected
            // option is still added.
            if (questionAnswer.Item2.Answer?.Split(",").Any(x => IsAnswerOption(x, optionSelected)) ?? false)
            {
                // Only the first matching entry is removed; for example "A,B" with "A" clicked
                // becomes "B".
                var answerArray = questionAnswer.Item2.Answer?.Split(",");
                var indexToRemove = Array.FindIndex(answerArray, x => IsAnswerOption(x, optionSelected));

                questionAnswer.Item2.Answer = string.Join(",", answerArray.Where((x, i) => i != indexToRemove));

                return;
            }

            // With an existing answer the option is appended after a comma ("A" plus "B" gives
            // "A,B"); on a blank answer it becomes the whole answer, and a null option becomes "".
            questionAnswer.Item2.Answer = !string.IsNullOrWhiteSpace(questionAnswer.Item2.Answer) ? questionAnswer.Item2.Answer + "," + optionSelected : optionSelected ?? "";
        }

        /// <summary>
        /// A radio answer holds one value. Clicking the value that is the answer clears it, so a
        /// second click deselects.
        /// </summary>
        private void OnRadioSelect((SurveyQuestion, SurveyUserAnswer) questionAnswer, string? optionSelected)
        {
            // Through IsAnswerOption, a stored "other-note" counts as "other", so clicking "other"
            // again clears the typed text as well.
            if (IsAnswerOption(questionAnswer.Item2.Answer ?? "", optionSelected))
            {
                questionAnswer.Item2.Answer = String.Empty;

                return;
            }

            questionAnswer.Item2.Answer = optionSelected ?? "";
        }

        /// <summary>
        /// True when an answer entry is the option itself or, for "other", its "other-text" entry.
        /// </summary>
        private bool IsAnswerOption(string answerEntry, string? option)
        {
            // && binds tighter than ||, so the prefix test applies only when the option is
            // "other".
            return answerEntry == option || option == OtherOption && answerEntry.StartsWith(OtherOption + "-");
        }

        /// <summary>
        /// Returns the typed text of the "other" entry, or "" when there is none.
        /// </summary>
        private string OtherOptionText((SurveyQuestion, SurveyUserAnswer) questionAnswer)
        {
            // Takes the first entry containing "other" and splits it on "-"; "A,other-hello"
            // yields "hello", and "other-a-b" yields only "a".
            var otherOption = questionAnswer.Item2.Answer?.Split(",").FirstOrDefault(x => x.Contains(OtherOption))?.Split("-");

            return otherOption?.Length > 1 ? otherOption[1] : String.Empty;
        }

        /// <summary>
        /// Rewrites the "other" entry as "other-&lt;typed text&gt;" and keeps the other entries. It
        /// does nothing until "other" has been selected. Commas in the typed text become ';', so the
        /// text stays one entry of the comma-joined list. Duplicates are removed when the list is
        /// joined again.
        /// </summary>
        private void OnOtherOptionChange((SurveyQuestion, SurveyUserAnswer) questionAnswer, ChangeEventArgs eventArgs)
        {
            var answers = questionAnswer.Item2.Answer?.Split(",");
            // FindIndex matches by substring, so the first entry containing "other" is rewritten,
            // whether it is the bare "other" or an earlier "other-..." text.
            var otherIndex = Array.FindIndex(answers, x => x.Contains(OtherOption));
            if (otherIndex < 0)
            {
                return;
            }

            // The whole entry is replaced on each input event, so the stored text always mirrors
            // the text box.
            answers[otherIndex] = $"{OtherOption}-{eventArgs.Value?.ToString().Replace(",", ";")}";

            questionAnswer.Item2.Answer = string.Join(",", answers.Distinct());
        }

        /// <summary>
        /// Setting the bare key drops any hover suffix, making the clicked star the committed
        /// value.
        /// </summary>
        private void OnRatingSelect((SurveyQuestion, SurveyUserAnswer) questionAnswer, string rating)
        {
            questionAnswer.Item2.Answer = rating;
        }

        /// <summary>
        /// Appends the hovered key so stars and label preview it; a committed "3" hovered at 5
        /// becomes "3|5", and with no answer yet null becomes "|5".
        /// </summary>
        private void OnRatingHover((SurveyQuestion, SurveyUserAnswer) questionAnswer, string rating)
        {
            questionAnswer.Item2.Answer += "|" + rating;
        }

        /// <summary>
        /// Keeps the part before the first "|", restoring "3" from "3|5"; "|5" becomes "", which
        /// IsFormInvalid still treats as unanswered.
        /// </summary>
        private void OnRatingLeave((SurveyQuestion, SurveyUserAnswer) questionAnswer, string rating)
        {
            var answer = questionAnswer.Item2.Answer?.Split("|")[0];
            questionAnswer.Item2.Answer = answer;
        }

        /// <summary>
        /// Options are "key|label" strings; the label whose key equals the last "|" segment of the
        /// answer is shown, so a hover previews its label and "" is returned when nothing matches.
        /// </summary>
        private string GetSelectedRatingValue((SurveyQuestion, SurveyUserAnswer) questionAnswer)
        {
            var option = questionAnswer.Item1.Options.FirstOrDefault(x => x.Split('|')[0] == questionAnswer.Item2.Answer?.Split("|").LastOrDefault());
            var optionValue = option?.Split('|')[1];

            return optionValue ?? String.Empty;
        }

        /// <summary>
        /// True for stars above the current value, or for every star when the value is not an
        /// integer; true selects the "fa-regular" icon and false the "fa-solid" one. For answer
        /// "3", stars 4 and 5 return true.
        /// </summary>
        private bool IsRatingSelected((SurveyQuestion, SurveyUserAnswer) questionAnswer, int optionValue)
        {
            // The last segment is used so a hover preview controls the stars as well.
            var answerValue = questionAnswer.Item2.Answer?.Split("|").LastOrDefault();
            var isInt = int.TryParse(answerValue, out var intAnswerValue);

            return !isInt || optionValue > intAnswerValue;
        }

        /// <summary>
        /// Refetches the survey in the other language; all answers entered so far are replaced by
        /// new empty ones.
        /// </summary>
        private async Task OnLanguageChange()
        {
            _language = _language == LanguageEnglish ? LanguagePolish : LanguageEnglish;

            SurveyForUser = await client.ApiSurveysForUserAsync(_language, api.sessionID);
            _surveyQuestionsAnswers = SurveyForUser?.Questions
                .OrderBy(x => x.QuestionType)
                .Select(x => (x, new SurveyUserAnswer() { SurveyQuestionId = x.Id }))
                .ToList();
        }

        /// <summary>
        /// True when any entry, including questions of another language that are not rendered, has
        /// a blank answer, or when a radio or checkbox answer contains "other" with no typed text
        /// after "other-".
        /// </summary>
        private bool IsFormInvalid()
        {
            foreach (var questionAnswer in _surveyQuestionsAnswers)
            {
                if ((IsQuestionType(RadioType, questionAnswer.Item1) || IsQuestionType(CheckboxType, questionAnswer.Item1))
                    && (questionAnswer.Item2.Answer?.Contains(OtherOption) ?? false)
                    && String.IsNullOrWhiteSpace(OtherOptionText(questionAnswer)))
                    return true;
            }

            return _surveyQuestionsAnswers.Any(x => String.IsNullOrWhiteSpace(x.Item2.Answer));
        }

        /// <summary>
        /// Sequence numbers are fixed literals per call site so Blazor's diff can match elements
        /// between renders; each one must stay constant for its call.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dialogWrapper");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "surveyDialog");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "surveyHeader");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "languageSelect");
            // Clicking the language code toggles the language and reloads the survey.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLanguageChange));
            builder.AddContent(9, _language.ToUpper());
            builder.CloseElement();
            builder.AddMarkupContent(10, "\r\n\r\n            ");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "surveyHeaderText");
            // Header entries are "lang|text"; the text for the current language is shown, and
            // nothing is shown when no entry matches.
            builder.AddContent(13, SurveyForUser?.Survey?.HeaderText.FirstOrDefault(x => x.Split('|')[0] == _language)?.Split('|')[1]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n        ");

            builder.OpenElement(15, "form");
            builder.AddAttribute(16, "class", "surveyForm");
            // Pressing Enter in a form field submits the form, which routes to SendSurvey as well.
            builder.AddAttribute(17, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SendSurvey));

            // Only questions whose Language equals the current code are rendered.
            foreach (var questionAnswer in _surveyQuestionsAnswers?.Where(x => x.Item1.Language == _language))
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "surveyQuestion");
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "questionText");
                builder.AddContent(22, questionAnswer.Item1.QuestionText);
                builder.CloseElement();

                if (IsQuestionType(CheckboxType, questionAnswer.Item1))
                {
                    // Checkbox options are rendered only when the list is non-empty.
                    if (questionAnswer.Item1.Options?.Count > 0)
                    {
                        foreach (var option in questionAnswer.Item1.Options)
                        {
                            builder.OpenElement(23, "div");
                            builder.AddAttribute(24, "class", "questionCheckbox");
                            // The click handler sits on the wrapper div, so a click on the box or
                            // its label reaches OnCheckboxSelect.
                            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCheckboxSelect(questionAnswer, option)));
                            builder.OpenElement(26, "input");
                            builder.AddAttribute(27, "class", CheckboxType);
                            builder.AddAttribute(28, "id", questionAnswer.Item1.Id.ToString() + option);
                            builder.AddAttribute(29, "type", CheckboxType);
                            // Checked only when an entry equals the option exactly.
                            builder.AddAttribute(30, "checked", questionAnswer.Item2.Answer?.Split(",").Contains(option));
                            builder.CloseElement();
                            builder.AddMarkupContent(31, "\r\n                                ");
                            builder.OpenElement(32, "label");
                            builder.AddAttribute(33, "for", questionAnswer.Item1.Id.ToString() + option);
                            builder.AddContent(34, option);
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        // A checkbox type that also contains "text" gets an extra "other" choice
                        // with a free-text box.
                        if (IsQuestionType(TextType, questionAnswer.Item1))
                        {
                            builder.OpenElement(35, "div");
                            builder.AddAttribute(36, "class", "questionCheckbox");
                            builder.OpenElement(37, "div");
                            builder.AddAttribute(38, "class", "questionCheckbox");
                            builder.OpenElement(39, "input");
                            builder.AddAttribute(40, "class", CheckboxType);
                            builder.AddAttribute(41, "id", questionAnswer.Item1.Id.ToString() + OtherOption);
                            builder.AddAttribute(42, "type", CheckboxType);
                            // Checked by substring, so both "other" and "other-note" count.
                            builder.AddAttribute(43, "checked", questionAnswer.Item2.Answer?.Contains(OtherOption));
                            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCheckboxSelect(questionAnswer, OtherOption)));
                            builder.CloseElement();
                            builder.AddMarkupContent(45, "\r\n                                    ");
                            builder.OpenElement(46, "label");
                            builder.AddAttribute(47, "for", questionAnswer.Item1.Id.ToString() + OtherOption);
                            builder.AddContent(48, _language == LanguageEnglish ? OtherQuestionTypeEnglish : OtherQuestionTypePolish);
                            builder.CloseElement();
                            builder.CloseElement();

                            // The text box appears only while "other" is selected; each keystroke
                            // rewrites the stored "other-<text>" entry.
                            if (questionAnswer.Item2.Answer?.Contains(OtherOption) ?? false)
                            {
                                builder.OpenElement(49, "input");
                                builder.AddAttribute(50, "class", "otherCheckbox");
                                builder.AddAttribute(51, "id", questionAnswer.Item1.Id.ToString() + "otherText");
                                builder.AddAttribute(52, "type", TextType);
                                builder.AddAttribute(53, "value", OtherOptionText(questionAnswer));
                                builder.AddAttribute(54, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, value => OnOtherOptionChange(questionAnswer, value)));
                                builder.CloseElement();
                            }

                            builder.CloseElement();
                        }
                    }
                }

                // Radio options are rendered without the empty-list check used for checkboxes.
                if (IsQuestionType(RadioType, questionAnswer.Item1))
                {
                    foreach (var option in questionAnswer.Item1.Options)
                    {
                        builder.OpenElement(55, "div");
                        builder.AddAttribute(56, "class", "questionRadio");
                        builder.OpenElement(57, "input");
                        builder.AddAttribute(58, "class", RadioType);
                        builder.AddAttribute(59, "id", questionAnswer.Item1.Id.ToString() + option);
                        builder.AddAttribute(60, "type", RadioType);
                        // A shared name per question makes the browser treat the inputs as one
                        // radio group.
                        builder.AddAttribute(61, "name", "question_" + questionAnswer.Item1.Id.ToString());
                        // Exact comparison, because a radio answer holds a single value.
                        builder.AddAttribute(62, "checked", questionAnswer.Item2.Answer == option);
                        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRadioSelect(questionAnswer, option)));
                        builder.CloseElement();
                        builder.AddMarkupContent(64, "\r\n                                ");
                        builder.OpenElement(65, "label");
                        builder.AddAttribute(66, "for", questionAnswer.Item1.Id.ToString() + option);
                        builder.AddContent(67, option);
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    // As with checkboxes, a radio type that also contains "text" adds an "other"
                    // choice and its text box.
                    if (IsQuestionType(TextType, questionAnswer.Item1))
                    {
                        builder.OpenElement(68, "div");
                        builder.AddAttribute(69, "class", "questionRadio");
                        builder.OpenElement(70, "div");
                        builder.AddAttribute(71, "class", "questionRadio");
                        // Here the handler is on the inner div wrapping the "other" input and
                        // label.
                        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRadioSelect(questionAnswer, OtherOption)));
                        builder.OpenElement(73, "input");
                        builder.AddAttribute(74, "class", RadioType);
                        builder.AddAttribute(75, "id", questionAnswer.Item1.Id.ToString() + OtherOption);
                        builder.AddAttribute(76, "type", RadioType);
                        builder.AddAttribute(77, "name", "question_" + questionAnswer.Item1.Id.ToString());
                        builder.AddAttribute(78, "checked", questionAnswer.Item2.Answer?.Contains(OtherOption));
                        builder.CloseElement();
                        builder.AddMarkupContent(79, "\r\n                                    ");
                        builder.OpenElement(80, "label");
                        builder.AddAttribute(81, "for", questionAnswer.Item1.Id.ToString() + OtherOption);
                        builder.AddContent(82, _language == LanguageEnglish ? OtherQuestionTypeEnglish : OtherQuestionTypePolish);
                        builder.CloseElement();
                        builder.CloseElement();

                        if (questionAnswer.Item2.Answer?.Contains(OtherOption) ?? false)
                        {
                            builder.OpenElement(83, "input");
                            builder.AddAttribute(84, "class", "otherRadio");
                            builder.AddAttribute(85, "id", questionAnswer.Item1.Id.ToString() + "otherText");
                            builder.AddAttribute(86, "type", TextType);
                            builder.AddAttribute(87, "value", OtherOptionText(questionAnswer));
                            builder.AddAttribute(88, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, value => OnOtherOptionChange(questionAnswer, value)));
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                    }
                }

                if (IsQuestionType(RatingType, questionAnswer.Item1))
                {
                    builder.OpenElement(89, "div");
                    builder.AddAttribute(90, "class", "questionRating");

                    // Each option key must parse as an integer, or int.Parse throws during render;
                    // options are sorted by that number so stars run from lowest to highest.
                    var ratingOptions = questionAnswer.Item1.Options
                        .Select(x => (int.Parse(x.Split('|')[0]), x.Split('|')[1]))
                        .OrderBy(x => x.Item1);

                    foreach (var option in ratingOptions)
                    {
                        // IsRatingSelected returning true picks the regular icon; otherwise the
                        // solid one is used.
                        if (IsRatingSelected(questionAnswer, option.Item1))
                        {
                            builder.OpenElement(91, "span");
                            builder.AddAttribute(92, "class", RatingType);
                            builder.AddAttribute(93, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRatingHover(questionAnswer, option.Item1.ToString())));
                            builder.AddAttribute(94, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRatingLeave(questionAnswer, option.Item1.ToString())));
                            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRatingSelect(questionAnswer, option.Item1.ToString())));
                            builder.AddMarkupContent(96, "<i class=\"fa-regular fa-star\"></i>");
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(97, "span");
                            builder.AddAttribute(98, "class", RatingType);
                            builder.AddAttribute(99, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRatingHover(questionAnswer, option.Item1.ToString())));
                            builder.AddAttribute(100, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRatingLeave(questionAnswer, option.Item1.ToString())));
                            builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRatingSelect(questionAnswer, option.Item1.ToString())));
                            builder.AddMarkupContent(102, "<i class=\"fa-solid fa-star\"></i>");
                            builder.CloseElement();
                        }
                    }

                    builder.OpenElement(103, "span");
                    builder.AddAttribute(104, "class", "ratingText");
                    // Shows the label of the committed or hovered rating.
                    builder.AddContent(105, GetSelectedRatingValue(questionAnswer));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Only an exact "text" type gets a textarea, so mixed types with "text" get just
                // the "other" box.
                if (IsQuestionType(TextType, questionAnswer.Item1, true))
                {
                    builder.OpenElement(106, "textarea");
                    builder.AddAttribute(107, "class", "questionOpenText");
                    builder.AddAttribute(108, "value", BindConverter.FormatValue(questionAnswer.Item2.Answer));
                    // The binder writes the value on change, which fires when the textarea loses
                    // focus, not on every keystroke.
                    builder.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder(this, value => questionAnswer.Item2.Answer = value, questionAnswer.Item2.Answer));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // Closes the form; the footer and the send button come after it.
            builder.CloseElement();
            builder.AddMarkupContent(110, "\r\n        ");

            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "surveyFooter");
            // Footer entries use the same "lang|text" format as the header.
            builder.AddContent(113, SurveyForUser?.Survey?.FooterText.FirstOrDefault(x => x.Split('|')[0] == _language)?.Split('|')[1]);
            builder.CloseElement();
            builder.AddMarkupContent(114, "\r\n        ");

            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "surveyActions");
            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "class", "primaryButton");
            // The button sits outside the form, so its own onclick calls SendSurvey.
            builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendSurvey));
            // Evaluated on each render, so the button enables once every answer is filled in.
            builder.AddAttribute(120, "disabled", IsFormInvalid());
            builder.AddContent(121, "Send Feedback");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
