/*
 * Shows one service request, chosen by the integer Id in the route, with its details, downloadable
 * files and comment thread, and lets the user post comments and attach extra files. After the
 * first render it redirects to /login when sessionID is empty. Otherwise it gets a client and runs
 * Load, which fetches the token count and then the request into currentRequest. Uploading takes
 * two steps: ReadAdditionalFile reads a file into _fileToUpload and opens a confirmation dialog,
 * after which Confirm runs ConfirmUpload and Cancel runs CloseUpload. The shared load flag shows
 * the Loading banner and hides the details while it is set.
 */
using API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrileTia.Services;
using System.Security.Cryptography;

namespace BrileTia.Pages.service
{
    [Route("/service-item/{Id:int}")]
    public class ServiceItem : ComponentBase
    {
        /// <summary>
        /// Bound from the {Id:int} route segment; LoadRequest sends it to fetch the request.
        /// </summary>
        [Parameter]
        public int Id { get; set; }

        /// <summary>
        /// Null until the first render sets it; every server call on this page goes through it.
        /// </summary>
        private API.Client client = null;
        bool load = false;

        [Inject]
        private FileDialogService fileDialogService { get; set; }
        [Inject]
        private ApiService api { get; set; }
        /// <summary>
        /// Text of the comment input, bound through its onchange handler and reset to empty after a
        /// successful send.
        /// </summary>
        private string newComment = "";
        /// <summary>
        /// Null until LoadRequest returns. The details and the comment form render only once it is
        /// set, and the upload dialog opens only after ReadAdditionalFile has checked it, so
        /// SendComment and ConfirmUpload read its Id without checking.
        /// </summary>
        private API.ServiceRequest currentRequest;
        private ApiService.TokenInfo tokenInfo = new ApiService.TokenInfo();

        /// <summary>
        /// Loading waits for the first render, and only that render starts it.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                if (api.sessionID == "")
                {
                    api.navigationManager.NavigateTo("/login", false);
                }
                else
                {
                    api.RefreshActivity(api.StandardRefreshTime);
                    client = api.getClient();
                    await Load();
                }
            }
        }

        /// <summary>
        /// Fetches the token count first, then the request. Used on first render, by the Refresh
        /// button and after an upload.
        /// </summary>
        async Task Load()
        {
            tokenInfo = await GetTokenInfo();
            await LoadRequest();
        }

        /// <summary>
        /// Does nothing; all loading happens in OnAfterRenderAsync after the first render.
        /// </summary>
        protected override Task OnInitializedAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets load without calling StateHasChanged first, so the banner appears only if some
        /// render happens while the call is pending; the final StateHasChanged shows the fetched
        /// request.
        /// </summary>
        async Task LoadRequest()
        {
            api.RefreshActivity();
            load = true;
            // Replaces the whole request with the server's copy, including its files and comments.
            currentRequest = await client.ApiServiceAsync(api.sessionID, Id);
            load = false;
            StateHasChanged();
        }

        /// <summary>
        /// Shows the upload confirmation dialog; it is set only after _fileToUpload has been
        /// filled.
        /// </summary>
        private bool _openConfirmationDialog = false;
        /// <summary>
        /// Pending file for the dialog. BuildRenderTree reads its Name while the dialog is open, so
        /// it must be set whenever _openConfirmationDialog is true.
        /// </summary>
        private API.ServiceFile _fileToUpload;

        async Task ReadAdditionalFile()
        {
            // Nothing to add a file to until the request has loaded.
            if (currentRequest == null) return;
            load = true;

            // Item1 carries the chosen file name and Item2 its bytes.
            var result = await fileDialogService.OpenFileDialog();
            string fileName = result.Item1;
            byte[] fileContent = result.Item2;
            // Null content ends here, clearing the flag without opening the dialog.
            if (fileContent == null)
            {
                load = false;
                return;
            }

            api.RefreshActivity();
            // The prefix marks the file as added later in the request's file list. Base64 grows
            // the payload by a third, so a 3,000,000-byte file becomes a 4,000,000-character
            // string. RequestId comes from the loaded request, checked above.
            _fileToUpload = new API.ServiceFile()
            {
                Name = "[Additional] " + fileName,
                Content = System.Convert.ToBase64String(fileContent),
                RequestId = currentRequest.Id
            };

            load = false;
            StateHasChanged();
            // Set after the render above; the button's EventCallback re-renders once this handler
            // completes, and that render brings up the dialog.
            _openConfirmationDialog = true;
        }

        /// <summary>
        /// Used by the Cancel button and after a successful upload; clears the pending file along
        /// with the flag so the next upload starts fresh.
        /// </summary>
        void CloseUpload()
        {
            _openConfirmationDialog = false;
            _fileToUpload = null;
        }

        /// <summary>
        /// If the upload call throws, none of the steps below run. On success the dialog closes
        /// before the reload, and Load fetches the request again so the new file shows under
        /// Loaded Files.
        /// </summary>
        async Task ConfirmUpload()
        {
            load = true;
            api.RefreshActivity();
            // Reachable only from the dialog, so _fileToUpload and currentRequest are both set
            // when this runs.
            await client.ApiServiceUploadfileAsync(api.sessionID, currentRequest.Id, _fileToUpload);
            load = false;
            StateHasChanged();

            CloseUpload();
            // Odśwież dane po wgraniu pliku
            await Load();
        }


        /// <summary>
        /// Blank or whitespace-only text is ignored. The server answers with the updated request,
        /// which replaces currentRequest so the new comment shows without a separate reload. The
        /// input is cleared only after that call returns.
        /// </summary>
        async Task SendComment()
        {
            if (string.IsNullOrWhiteSpace(newComment))
            {
                return;
            }

            api.RefreshActivity();
            load = true;
            StateHasChanged();
            currentRequest = await client.ApiServiceCommentAsync(api.sessionID, currentRequest.Id, newComment);
            newComment = "";
            load = false;
            StateHasChanged();
        }

        /// <summary>
        /// As on the list page, the token count is the Tokeny field of a folder search with a fixed
        /// path, and load is switched off before returning.
        /// </summary>
        async Task<ApiService.TokenInfo> GetTokenInfo()
        {
            api.RefreshActivity();
            load = true;
            StateHasChanged();
            var folder = await client.ApiPlikiSearchAsync(api.sessionID, new API.FolderRequest() { Path = "NoPATH" });
            load = false;
            StateHasChanged();
            return new ApiService.TokenInfo() { tokeny = folder.Tokeny };
        }

        /// <summary>
        /// Returns null or empty input unchanged. Longer input keeps the first maxLength characters
        /// plus an ellipsis. With the default of 30, a 35-character name becomes 30 characters and
        /// "...", 33 in all, while a 30-character name stays as it is.
        /// </summary>
        private string TruncateString(string input, int maxLength = 30)
        {
            if (string.IsNullOrEmpty(input) || input.Length <= maxLength)
                return input;

            return input.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// When the dialog is open it is emitted first, with sequence numbers 0 to 23. The page
        /// itself starts at 24, so the two blocks never share numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Writes one label/value row using five sequence numbers, sequence through sequence+4,
            // so callers space their starting numbers six apart; for example, 64 uses 64 to 68 and
            // the next row starts at 70. The label goes in as raw markup and the value as text.
            void AddInfoRow(int sequence, string label, object value)
            {
                builder.OpenElement(sequence, "div");
                builder.AddAttribute(sequence + 1, "class", "row");
                builder.AddMarkupContent(sequence + 2, "<div><strong>" + label + "</strong></div>\n                            ");
                builder.OpenElement(sequence + 3, "div");
                builder.AddContent(sequence + 4, value);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Renders only while a file is waiting for confirmation.
            if (_openConfirmationDialog)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "dialogWrapper");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "confirmationDialog");

                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "infoText");
                builder.OpenElement(6, "span");
                builder.AddContent(7, "File \"");
                builder.AddContent(8, _fileToUpload.Name);
                builder.AddContent(9, "\" will be uploaded.");
                builder.CloseElement();
                builder.AddMarkupContent(10, "\n                ");
                builder.AddMarkupContent(11, "<span>Do you want to proceed?</span>");
                builder.CloseElement();
                builder.AddMarkupContent(12, "\n            ");

                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "dialogButtons");
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "class", "destructiveButton");
                // Cancel discards the pending file without calling the server.
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseUpload()));
                builder.AddContent(18, "Cancel");
                builder.CloseElement();
                builder.AddMarkupContent(19, "\n                ");
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "class", "primaryButton");
                // Blazor awaits ConfirmUpload and re-renders when it completes.
                builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmUpload));
                builder.AddContent(23, "Confirm");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "id");
            builder.AddAttribute(26, "class", "disable-text-selection columnMain");
            builder.OpenComponent<Logo>(27);
            builder.CloseComponent();
            if (load)
            {
                builder.AddMarkupContent(28, "<div class=\"load\">Loading...</div>");
            }

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "supportMainContainer");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "headerSection");
            builder.AddMarkupContent(33, "<div class=\"menuHeader\">Support</div>\n            ");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "tokens");
            builder.AddMarkupContent(36, "<p>Available tokens </p>\n                ");
            builder.OpenElement(37, "b");
            builder.AddContent(38, tokenInfo.tokeny);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n\n        ");

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "actionButtons");
            // Links back to ./service, the request list page.
            builder.AddMarkupContent(42, "<a class=\"secondaryButton backButton\" href=\"./service\"><i class=\"fa-solid fa-chevron-left\"></i>\n                BACK\n            </a>\n\n            ");
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "type", "button");
            builder.AddAttribute(45, "class", "primaryButton");
            // Opens the file picker; the upload itself waits for confirmation in the dialog.
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadAdditionalFile));
            builder.AddMarkupContent(47, "\n                Upload Additional File\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n            ");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "primaryButton");
            // Reloads both the token count and the request.
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
            builder.AddMarkupContent(53, "\n                Refresh\n            ");
            builder.CloseElement();
            builder.CloseElement();

            // Details are hidden while load is set, so during a reload only the header and buttons
            // remain.
            if (!load && currentRequest != null)
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "serviceItemMainContainer");
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "serviceName");
                // Type1 may be null; the null-conditional read then renders nothing.
                builder.AddContent(58, currentRequest.Type1?.Description);
                builder.CloseElement();
                builder.AddMarkupContent(59, "\n\n                ");

                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "serviceItemInfo");
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "infoTable");

                AddInfoRow(64, "Request Status", currentRequest.Status);
                // CreationDate.Value throws if the request has no creation date.
                AddInfoRow(70, "Request Date", currentRequest.CreationDate.Value.ToString("yyyy-MM-dd HH:mm"));

                // Files must be non-null; the Loaded Files row is skipped when the list is empty.
                if (currentRequest.Files.Count > 0)
                {
                    builder.OpenElement(75, "div");
                    builder.AddAttribute(76, "class", "row");
                    builder.AddMarkupContent(77, "<div>Loaded Files</div>\n                                ");
                    builder.OpenElement(78, "div");
                    builder.AddAttribute(79, "class", "actions");
                    builder.AddAttribute(80, "style", "flex-wrap:wrap");
                    foreach (var file in currentRequest.Files)
                    {
                        builder.OpenElement(81, "a");
                        builder.AddAttribute(82, "class", "primaryButton");
                        // Each link points straight at the API's download endpoint, with the
                        // session id, the file Id and the file's RequestId in the query string.
                        builder.AddAttribute(83, "href", api.MainApiURL + "/api/service/downloadFile?sessionID=" + api.sessionID + "&id=" + file.Id.ToString() + "&requestId=" + file.RequestId.ToString());
                        builder.AddMarkupContent(84, "<i class=\"fa-solid fa-download\"></i>\n                                            ");
                        // Long file names are cut to 30 characters plus an ellipsis for the button
                        // label.
                        builder.AddContent(85, TruncateString(file.Name, 30));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                AddInfoRow(86, "Description", currentRequest.Type1?.Description1);
                AddInfoRow(92, "ECU Producer", currentRequest.EcuProducer);
                AddInfoRow(98, "ECU Type", currentRequest.EcuType);
                AddInfoRow(104, "Microcontroller/Memory Type", currentRequest.Microcontroller);
                AddInfoRow(110, "Part Number", currentRequest.PartNumber);
                AddInfoRow(116, "Soft Number", currentRequest.SoftNumber);
                AddInfoRow(122, "Read Out By", currentRequest.ReadOutBy);
                AddInfoRow(128, "Brand", currentRequest.VehicleManufacturer);
                AddInfoRow(134, "Model", currentRequest.Model);
                AddInfoRow(140, "Engine", currentRequest.Engine);
                AddInfoRow(146, "Year", currentRequest.Year);
                AddInfoRow(152, "Transmission", currentRequest.Transmition);
                AddInfoRow(158, "Additional Description", currentRequest.AdditinalInfo);

                builder.CloseElement();
                builder.AddMarkupContent(163, "\n\n                    <div class=\"columnSeparator\"></div>\n                    ");

                builder.OpenElement(164, "div");
                builder.AddAttribute(165, "class", "comments");
                builder.OpenElement(166, "div");
                builder.AddAttribute(167, "class", "commentsContainer");
                // Each comment takes one of three shapes. The current user's own comments are
                // plain. Another user's seen comment shows its sent and seen times. Another user's
                // unseen comment is marked notSeen with an exclamation icon and no seen time.
                foreach (var comment in currentRequest.Comments)
                {
                    // Compares the comment's author with the logged-in user's login from the
                    // session.
                    if (comment.User != api.Session.User.Login)
                    {
                        // A null Seen counts as not seen.
                        if (comment.Seen.GetValueOrDefault())
                        {
                            builder.OpenElement(168, "div");
                            builder.AddAttribute(169, "class", "comment otherUser");
                            builder.OpenElement(170, "div");
                            builder.AddAttribute(171, "class", "header");
                            builder.OpenElement(172, "span");
                            builder.AddContent(173, comment.User);
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(174, "\n                                            ");
                            builder.OpenElement(175, "div");
                            builder.AddAttribute(176, "class", "content");
                            builder.AddContent(177, comment.Text);
                            builder.CloseElement();
                            builder.AddMarkupContent(178, "\n\n                                            ");
                            builder.OpenElement(179, "div");
                            builder.AddAttribute(180, "class", "info");
                            builder.OpenElement(181, "div");
                            builder.AddContent(182, "Sent ");
                            builder.AddContent(183, comment.CreationDate.Value.ToString("yyyy-MM-dd HH:mm"));
                            builder.CloseElement();
                            builder.AddMarkupContent(184, "\n\n                                                ");
                            builder.OpenElement(185, "div");
                            builder.AddContent(186, "Seen ");
                            // Read only in the seen branch, so SeenDate must have a value whenever
                            // Seen is true.
                            builder.AddContent(187, comment.SeenDate.Value.ToString("yyyy-MM-dd HH:mm"));
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(188, "div");
                            builder.AddAttribute(189, "class", "comment otherUser notSeen");
                            builder.OpenElement(190, "div");
                            builder.AddAttribute(191, "class", "header");
                            builder.OpenElement(192, "span");
                            builder.AddContent(193, comment.User);
                            builder.CloseElement();
                            builder.AddMarkupContent(194, "\n                                                <i class=\"fa-solid fa-circle-exclamation\"></i>");
                            builder.CloseElement();
                            builder.AddMarkupContent(195, "\n                                            ");
                            builder.OpenElement(196, "div");
                            builder.AddAttribute(197, "class", "content");
                            builder.AddContent(198, comment.Text);
                            builder.CloseElement();
                            builder.AddMarkupContent(199, "\n\n                                            ");
                            builder.OpenElement(200, "div");
                            builder.AddAttribute(201, "class", "info");
                            builder.OpenElement(202, "div");
                            builder.AddContent(203, "Sent ");
                            builder.AddContent(204, comment.CreationDate.Value.ToString("yyyy-MM-dd HH:mm"));
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                    else
                    {
                        builder.OpenElement(205, "div");
                        builder.AddAttribute(206, "class", "comment");
                        builder.OpenElement(207, "div");
                        builder.AddAttribute(208, "class", "header");
                        builder.OpenElement(209, "span");
                        builder.AddContent(210, comment.User);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(211, "\n                                        ");
                        builder.OpenElement(212, "div");
                        builder.AddAttribute(213, "class", "content");
                        builder.AddContent(214, comment.Text);
                        builder.CloseElement();
                        builder.AddMarkupContent(215, "\n                                        ");
                        builder.OpenElement(216, "div");
                        builder.AddAttribute(217, "class", "info");
                        builder.OpenElement(218, "div");
                        builder.AddContent(219, "Sent ");
                        builder.AddContent(220, comment.CreationDate.Value.ToString("yyyy-MM-dd HH:mm"));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.AddMarkupContent(221, "\n                        ");

                builder.OpenElement(222, "form");
                // Submitting the form, by Enter or the send button, runs SendComment.
                builder.AddAttribute(223, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SendComment));
                builder.AddAttribute(224, "class", "commentInput");
                builder.OpenElement(225, "input");
                builder.AddAttribute(226, "type", "text");
                // The value is formatted from newComment on each render, so clearing newComment
                // after a send empties the box.
                builder.AddAttribute(227, "value", BindConverter.FormatValue(newComment));
                // Binds on change rather than on each keystroke; newComment takes the input's
                // value when the input commits it.
                builder.AddAttribute(228, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => newComment = value, newComment));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(229, "\n                            ");
                builder.AddMarkupContent(230, "<button type=\"submit\" class=\"sendButton\"><i class=\"fa-solid fa-paper-plane\"></i></button>");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }

}
