/*
 * Shows the service's client sessions in a grid with client, application and IP address columns.
 * The grid reloads whenever the session collection raises CollectionChanged. The handler is
 * subscribed in OnInitialized and removed in Dispose, and it reaches the grid through a reference
 * captured while rendering.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BlazorBootstrap;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SelveVio.Sessions;
using System.Collections.Specialized;

namespace SelveVio.Pages
{
	[Authorize]
	public class MonitorClientSessions : ComponentBase, IDisposable
	{
		[Inject] private Service Service { get; set; }
		
		/// <summary>
		/// Set by the reference capture during rendering, so it holds a value only after the first
		/// render.
		/// </summary>
		private Grid<ClientSession> Grid;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<Card>(0);
			builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
			{
				card.OpenComponent<CardHeader>(2);
				card.AddAttribute(3, "Color", CardColor.Dark);
				card.AddAttribute(4, "ChildContent", (RenderFragment)(header => header.AddMarkupContent(5, "\r\n    Client Sessions\r\n  ")));
				card.CloseComponent();
				card.AddMarkupContent(6, "\r\n  ");

				card.OpenComponent<Grid<ClientSession>>(7);
				// The live session collection is passed as the grid's data, and the same object is
				// the one watched for changes.
				card.AddAttribute(8, "Data", (IEnumerable<ClientSession>)Service.ClientSessions);
				card.AddAttribute(9, "Class", "table table-hover table-bordered table-striped");
				card.AddAttribute(10, "HeaderRowCssClass", "bg-secondary text-white border-bottom-0");
				card.AddAttribute(11, "ChildContent", (RenderFragment)(columns =>
				{
					columns.OpenComponent<GridColumn<ClientSession>>(12);
					columns.AddAttribute(13, "HeaderText", "Client");
					columns.AddAttribute(14, "ChildContent", (RenderFragment<ClientSession>)(context => cell => cell.AddContent(15, context.ClientName)));
					columns.CloseComponent();
					columns.AddMarkupContent(16, "\r\n    ");

					columns.OpenComponent<GridColumn<ClientSession>>(17);
					columns.AddAttribute(18, "HeaderText", "Application");
					// Reads the application name through the session's ClientHost.
					columns.AddAttribute(19, "ChildContent", (RenderFragment<ClientSession>)(context => cell => cell.AddContent(20, context.ClientHost.FullAppName)));
					columns.CloseComponent();
					columns.AddMarkupContent(21, "\r\n    ");

					columns.OpenComponent<GridColumn<ClientSession>>(22);
					columns.AddAttribute(23, "HeaderText", "IP-Address");
					columns.AddAttribute(24, "ChildContent", (RenderFragment<ClientSession>)(context => cell => cell.AddContent(25, context.TcpEndpoint)));
					columns.CloseComponent();
				}));
				// Stores the rendered grid instance so the change handler can ask it to reload.
				card.AddComponentReferenceCapture(26, value => Grid = (Grid<ClientSession>)value);
				card.CloseComponent();
			}));
			builder.CloseComponent();
		}

		protected override void OnInitialized()
		{
			base.OnInitialized();
			Service.ClientSessions.CollectionChanged += ClientSessions_Changed;
		}

		/// <summary>
		/// Removes the handler so the service's collection no longer references this page.
		/// </summary>
		public void Dispose()
		{
			Service.ClientSessions.CollectionChanged -= ClientSessions_Changed;
		}

		private void ClientSessions_Changed(object sender, NotifyCollectionChangedEventArgs args)
		{
			// Tells the grid to reload from its data source instead of rerendering the whole page;
			// the returned task is not awaited.
			Grid.RefreshDataAsync();
		}

	}
}
