using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Identity;

namespace SelveVio.Components.Shared
{
    public partial class LoginDisplay:ComponentBase
    {
        [Inject] SignInManager<IdentityUser> SignInManager { get; set; }
        [Inject] NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Bound as the form's OnSubmit, which awaits the returned task, so the sign-out cookie is
        /// written to the form post's response. Navigation runs only after sign-out has completed.
        /// </summary>
        async Task Logout()
        {
            await SignInManager.SignOutAsync();
            NavigationManager.NavigateTo("/", forceLoad: false);
        }

        /// <summary>
        /// The logout form has no model. A dummy EditContext lets EditForm render and submit.
        /// </summary>
        private EditContext EditContext = new EditContext(new object());
    }
}
