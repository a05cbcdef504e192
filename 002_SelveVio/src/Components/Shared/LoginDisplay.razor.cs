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
        /// async void because it is bound as the form's OnSubmit. Navigation runs only after
        /// sign-out has completed.
        /// </summary>
        async void Logout()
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
