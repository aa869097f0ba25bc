/*
 * Lists the controllers of the category given in the query string, with a side panel for the
 * selected controller. Shared state lives in the injected SterownikiContainer: selection, file
 * IDs, requested files, the loading flag and the read results. The child components
 * CalculatorLista and CalculatorSterownik call back into ReadSterownik and ResetSterownik. The
 * page subscribes to api.refresh on its first render and unsubscribes in DisposeAsync. The footer
 * counts controllers across the container's nested type, brand and model lists.
 */
using API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrileTia.Services;
using BrileTia.Shared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrileTia.Pages.calculator
{
    /// <summary>
    /// Category is taken from the query string, e.g. /calculatorByCategory?Category=X, and passed
    /// on to both child components.
    /// </summary>
    [Route("/calculatorByCategory")]
    public class Index : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private SterownikiContainer sterownikiContainer { get; set; }

        [Inject]
        private SterownikiService sterownikiService { get; set; }

        [Inject]
        private ApiService api { get; set; }

        [Parameter]
        [SupplyParameterFromQuery]
        public string Category { get; set; }

        /// <summary>
        /// A timestamp is appended on each refresh event. The list is not read in this class.
        /// </summary>
        private List<DateTime> refreshDates = new List<DateTime>();

        /// <summary>
        /// Passed to InformationDialog, which sets it back to false through OpenDialogChanged when
        /// closed.
        /// </summary>
        private bool _openDialog = false;
        private MarkupString _dialogMessage;

        /// <summary>
        /// Hides or shows the list column. Only the side icon, which appears once a controller is
        /// selected, toggles it.
        /// </summary>
        private bool _showSearch = true;

        private Microsoft.AspNetCore.Components.Forms.InputFile InputFile;

        /// <summary>
        /// Assigned on the first render. ReadSterownik depends on it.
        /// </summary>
        private Client client;

        /// <summary>
        /// Holds the exact delegate that was subscribed, so DisposeAsync can remove the same
        /// instance.
        /// </summary>
        private Action onRefresh;

        /// <summary>
        /// The text is wrapped as MarkupString, so any HTML in a message renders as markup instead
        /// of being encoded.
        /// </summary>
        private void ShowInformationDialog(string message)
        {
            _dialogMessage = new(message);
            _openDialog = true;
        }

        private void OnShowHideList()
        {
            _showSearch = !_showSearch;
            StateHasChanged();
        }

        /// <summary>
        /// The refresh handler is attached only on the first render, so each instance subscribes
        /// once, and detached in DisposeAsync. Each refresh event re-renders the page.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                // This single statement stores the handler in onRefresh and subscribes it to the
                // event.
                api.refresh += onRefresh = () =>
                {
                    refreshDates.Add(DateTime.Now);
                    StateHasChanged();
                };
                client = api.getClient();

                if (api.sessionID == "")
                {
                    api.navigationManager.NavigateTo("/login");
                }

                // Passes the standard refresh time, unlike the parameterless call in
                // ReadSterownik.
                api.RefreshActivity(api.StandardRefreshTime);
            }
        }

        /// <summary>
        /// Setting _showSearch back to true matters here. With no selection, a hidden list would
        /// leave the container empty and no toggle icon to bring it back.
        /// </summary>
        public void ResetSterownik()
        {
            sterownikiContainer.Sterownik = null;
            _showSearch = true;
            StateHasChanged();
        }

        /// <summary>
        /// Requires a selected controller, since its Id is read. A null selection throws inside the
        /// try, which shows the error and clears the loading marker.
        /// </summary>
        private async Task ReadSterownik()
        {
            try
            {
                // The flag is set and rendered before the request so the Loading... banner shows
                // during the read.
                sterownikiContainer.Load = true;
                StateHasChanged();

                api.RefreshActivity();

                var req = new SterownikMethodRequest()
                {
                    PlikID = sterownikiContainer.fileID,
                    Plik2ID = sterownikiContainer.file2ID,
                    SterownikID = sterownikiContainer.Sterownik.Id,
                    Files = sterownikiContainer.requestedFiles
                };
                sterownikiContainer.DaneSterownika = await client.ApiSterownikReadAsync(api.sessionID, req);
                // The flag is cleared before alerts are shown, so the banner is gone while the
                // dialog is up.
                sterownikiContainer.Load = false;
                StateHasChanged();

                // Each alert overwrites _dialogMessage. For rows with alerts A then B, only B is
                // visible. A null result throws here and is reported through the catch.
                sterownikiContainer.DaneSterownika.ForEach(s =>
                {
                    if (s.HasAlert.GetValueOrDefault())
                    {
                        this.ShowInformationDialog(s.Alert);
                    }
                });

            }
            catch (Exception e)
            {
                // This exception type, detected in the message text, gets its own user message;
                // other failures show the error's message.
                if (e.Message.Contains("System.ArgumentOutOfRangeException"))
                {
                    ShowInformationDialog("Wrong file, please check if loaded file is correct.");
                }
                else
                {
                    ShowInformationDialog(e.Message);
                }
                // Clearing the flag on the failure path as well keeps the banner from staying up
                // after an error.
                sterownikiContainer.Load = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// If the first render never happened, onRefresh is null. Removing a null delegate from an
        /// event does nothing.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            api.refresh -= onRefresh;
        }

        /// <summary>
        /// Example: one type whose two brands have models holding 3 and 2 controllers returns 5. A
        /// type with a null Marki1 is skipped, but Modele1 and Sterowniki1 are not null-checked.
        /// </summary>
        private int iloscSterownikow()
        {
            var ilosc = 0;

            if (sterownikiContainer.TypyFull == null) return 0;
            if (sterownikiContainer.TypyFull.Count == 0) return 0;

            sterownikiContainer.TypyFull.ForEach(type =>
            {
                if (type.Marki1 != null)
                {
                    type.Marki1.ForEach(m =>
                    {
                        m.Modele1.ForEach(m1 =>
                        {
                            ilosc += m1.Sterowniki1.Count;
                        });
                    });
                }
            });

            return ilosc;
        }

        /// <summary>
        /// The dialog is always in the tree, and its visibility comes from _openDialog.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<InformationDialog>(0);
            builder.AddAttribute(1, "Message", _dialogMessage);
            builder.AddAttribute(2, "OpenDialog", _openDialog);
            builder.AddAttribute(3, "OpenDialogChanged", EventCallback.Factory.Create<bool>(this, value => _openDialog = value));
            builder.CloseComponent();

            // The side toggle exists only while a controller is selected. A left chevron means the
            // list is shown.
            if (sterownikiContainer.Sterownik != null)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "sideToolIcon");
                builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnShowHideList));
                if (_showSearch)
                {
                    builder.AddMarkupContent(7, "<span><i class=\"fa-solid fa-chevron-left\"></i></span>");
                }
                else
                {
                    builder.AddMarkupContent(8, "<span><i class=\"fa-solid fa-chevron-right\"></i></span>");
                }
                builder.CloseElement();
            }

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "id", "main");
            builder.AddAttribute(11, "class", "disable-text-selection calculatorMain");
            builder.OpenComponent<Logo>(12);
            builder.CloseComponent();
            if (sterownikiContainer.Load)
            {
                builder.AddMarkupContent(13, "<div class=\"load\">Loading...</div>");
            }

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "calculatorHeaderRow");
            builder.AddMarkupContent(16, "<a class=\"secondaryButton\" href=\"/calculator\" style=\"text-decoration:none\"><i class=\"fa-solid fa-chevron-left\"></i>BACK\n        </a>\n        ");
            builder.OpenElement(17, "h1");
            builder.AddAttribute(18, "class", "calculatorCategory");
            builder.AddMarkupContent(19, "<a href=\"/calculator\">Calculator</a> / ");
            builder.AddContent(20, Category);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n\n    ");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "calculatorListMenuContainer");
            if (_showSearch)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "calculatorList");
                // Takes 30% width when the controller panel shares the row, and otherwise fills
                // the row.
                builder.AddAttribute(26, "style", sterownikiContainer.Sterownik != null ? "width: 30%;" : "flex: 1;");
                builder.OpenComponent<CalculatorLista>(27);
                builder.AddAttribute(28, "Category", Category);
                builder.AddAttribute(29, "ReadSterownikFunction", EventCallback.Factory.Create(this, ReadSterownik));
                builder.CloseComponent();
                builder.CloseElement();
            }
            if (sterownikiContainer.Sterownik != null)
            {
                builder.OpenComponent<CalculatorSterownik>(30);
                builder.AddAttribute(31, "Category", Category);
                builder.AddAttribute(32, "ResetSterownikFunction", EventCallback.Factory.Create(this, ResetSterownik));
                builder.AddAttribute(33, "ReadSterownikFunction", EventCallback.Factory.Create(this, ReadSterownik));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n    \n    <div class=\"spacer\"></div>\n    ");

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "footerAlgorithms");
            builder.AddMarkupContent(37, "\n        Number of algorithms: ");
            builder.OpenElement(38, "b");
            // Recounted on every render from the container's current lists.
            builder.AddContent(39, iloscSterownikow());
            builder.CloseElement();
            builder.AddContent(40, ", License days left: ");
            builder.OpenElement(41, "b");
            builder.AddContent(42, api.Session.Days);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
