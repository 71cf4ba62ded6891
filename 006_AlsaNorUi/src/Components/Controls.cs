/*
 * Declares an empty component with no parameters and no rendered output.
 */
using Microsoft.AspNetCore.Components;

namespace AlsaNor.Ui.Components;

public class Controls : ComponentBase;
