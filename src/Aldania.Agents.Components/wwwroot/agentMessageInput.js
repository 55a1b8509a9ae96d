// Keyboard and sizing behaviour of the agent message textarea.
// Enter submits through the .NET object, Shift+Enter keeps its newline, the field grows with its text.
const handlers = new WeakMap();

function fit(textarea) {
    textarea.style.height = "auto";
    textarea.style.height = textarea.scrollHeight + "px";
}

export function attach(textarea, dotNetRef) {
    const keydown = event => {
        if (event.key === "Enter" && !event.shiftKey && !event.isComposing) {
            event.preventDefault();
            dotNetRef.invokeMethodAsync("SubmitFromJsAsync");
        }
    };
    const input = () => fit(textarea);
    textarea.addEventListener("keydown", keydown);
    textarea.addEventListener("input", input);
    handlers.set(textarea, { keydown, input });
    fit(textarea);
}

// Re-measures only: it runs after every change of the bound value and never touches the text or caret.
export function reset(textarea) {
    fit(textarea);
}

export function detach(textarea) {
    const h = handlers.get(textarea);
    if (!h) return;
    textarea.removeEventListener("keydown", h.keydown);
    textarea.removeEventListener("input", h.input);
    handlers.delete(textarea);
}
