/*
 * Renders a styled HTML button that can run an ICommand, an OnClick callback, or both, and can
 * show an icon, text, child content and a key hint. OnParametersSet keeps one CanExecuteChanged
 * subscription on the current Command, so the button re-renders when the command's availability
 * changes, and Dispose removes it. Clicks go through ClickAsync, which rechecks the same Enabled
 * rule the render uses, runs the command and then the callback. For async relay commands,
 * ClickAsync keeps the button disabled until execution finishes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AlsaNor.Ui.Components
{
    public class Btn : ComponentBase, IDisposable
    {
        /// <summary>
        /// The command that currently has OnCanExecuteChanged attached. It is compared by reference
        /// with Command to decide when the handler must move.
        /// </summary>
        private ICommand? _subscribed;
        /// <summary>
        /// True only while an IAsyncRelayCommand is being awaited in ClickAsync. It makes Enabled
        /// false, so further clicks return early and the button renders disabled.
        /// </summary>
        private bool _running;

        [Parameter] public ICommand? Command { get; set; }
        [Parameter] public object? Parameter { get; set; }
        [Parameter] public EventCallback OnClick { get; set; }

        [Parameter] public string? Text { get; set; }
        [Parameter] public string? Icon { get; set; }
        [Parameter] public string? Key { get; set; }
        [Parameter] public string Kind { get; set; } = "default";
        [Parameter] public string? Title { get; set; }
        [Parameter] public string? Class { get; set; }
        [Parameter] public bool Disabled { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }

        [Parameter(CaptureUnmatchedValues = true)]
        public IReadOnlyDictionary<string, object>? Attributes { get; set; }

        private string KindClass => Kind switch
        {
            "primary" => "btn-primary",
            "danger" => "btn-danger",
            "ghost" => "btn-ghost",
            "rail" => "btn-rail",
            "link" => "btn-link",
            _ => "btn-default",
        };

        private bool Enabled => !Disabled && !_running && (Command is null || Command.CanExecute(Parameter));

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            // For example, Kind "danger" with Class "large" gives "btn btn-danger large". An
            // unrecognised Kind such as "foo" falls back to btn-default, and a null Class leaves a
            // trailing space.
            builder.AddAttribute(2, "class", "btn " + KindClass + " " + Class);
            // Blazor drops a boolean attribute whose value is false, so disabled appears in the
            // markup only when Enabled is false.
            builder.AddAttribute(3, "disabled", !Enabled);
            builder.AddAttribute(4, "title", Title);
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
            // Unmatched attributes are added after the fixed ones, and Blazor keeps the last value
            // given for a name, so a caller can override type, class or title here.
            builder.AddMultipleAttributes(6, Attributes!);

            if (Icon is not null)
            {
                builder.OpenComponent<Icon>(7);
                builder.AddComponentParameter(8, "Name", Icon);
                builder.AddComponentParameter(9, "Size", 18);
                builder.CloseComponent();
            }

            if (Text is not null)
            {
                builder.OpenElement(10, "span");
                builder.AddContent(11, Text);
                builder.CloseElement();
            }

            builder.AddContent(12, ChildContent);

            if (Key is not null)
            {
                builder.OpenComponent<KeyHint>(13);
                builder.AddComponentParameter(14, "Text", Key);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            // The reference comparison means that passing the same command instance again does not
            // attach a second handler.
            if (!ReferenceEquals(_subscribed, Command))
            {
                if (_subscribed is not null)
                {
                    _subscribed.CanExecuteChanged -= OnCanExecuteChanged;
                }

                _subscribed = Command;
                if (_subscribed is not null)
                {
                    _subscribed.CanExecuteChanged += OnCanExecuteChanged;
                }
            }
        }

        /// <summary>
        /// The event may be raised outside the renderer's context, so the re-render is marshalled
        /// through InvokeAsync. The returned task is discarded.
        /// </summary>
        private void OnCanExecuteChanged(object? sender, EventArgs e) => _ = InvokeAsync(StateHasChanged);

        private async Task ClickAsync()
        {
            if (!Enabled)
            {
                return;
            }

            // Only async relay commands lock the button. A synchronous Execute completes inline
            // before any re-render could happen.
            _running = Command is IAsyncRelayCommand;
            try
            {
                if (Command is IAsyncRelayCommand asyncCommand)
                {
                    await asyncCommand.ExecuteAsync(Parameter);
                }
                else
                {
                    Command?.Execute(Parameter);
                }

                // The callback runs after the command, and only if the command did not throw.
                if (OnClick.HasDelegate)
                {
                    await OnClick.InvokeAsync();
                }
            }
            finally
            {
                // This is reset in finally so that a command which throws does not leave the
                // button permanently disabled.
                _running = false;
            }
        }

        public void Dispose()
        {
            if (_subscribed is not null)
            {
                _subscribed.CanExecuteChanged -= OnCanExecuteChanged;
            }
        }
    }
}
