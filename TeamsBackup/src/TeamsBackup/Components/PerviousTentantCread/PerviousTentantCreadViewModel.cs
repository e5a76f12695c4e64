/*
 * Presents earlier saved tenants for reconnection. Load reads the saved-credentials file through
 * JsonWriter and copies each entry into AllTenants; resetting Search then rebuilds
 * FilteredTenants, which the view shows. Choosing a tenant runs ConnectTenantCommand, which sets
 * IsLoading and awaits the TenantSelected handler. It then closes through CloseAction, so the
 * owner should subscribe to both events before the window opens.
 */
using CommonApi;
using LocalOprations;
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.PerviousTentantCread
{
	public class PerviousTentantCreadViewModel : ViewModelBase
	{
		public string _loadingMessage;

		private bool _isLoading;

		private JsonWriter<ListOfPreviouslyConnected> _jobCreadWriter;

		private string _search = string.Empty;

		private PerviousTentantCreadModel _selectedTenant;

		public bool IsLoading
		{
			get
			{
				return _isLoading;
			}
			set
			{
				SetProperty(ref _isLoading, value, "IsLoading");
			}
		}

		public string LoadingMessage => "Loading ...";

		public ObservableCollection<PerviousTentantCreadModel> AllTenants { get; set; } = new ObservableCollection<PerviousTentantCreadModel>();


		public ObservableCollection<PerviousTentantCreadModel> FilteredTenants { get; } = new ObservableCollection<PerviousTentantCreadModel>();


		public string Search
		{
			get
			{
				return _search;
			}
			set
			{
				_search = value;
				OnPropertyChanged("Search");
				RefreshFiltered();
			}
		}

		public PerviousTentantCreadModel SelectedTenant
		{
			get
			{
				return _selectedTenant;
			}
			set
			{
				_selectedTenant = value;
				OnPropertyChanged("SelectedTenant");
			}
		}

		public ICommand CloseCommand { get; }

		public ICommand ConnectTenantCommand { get; }

		public event Func<PerviousTentantCreadModel, Task> TenantSelected;

		public event Action OpenAction;

		public event Action CloseAction;

		public PerviousTentantCreadViewModel()
		{
			// This is the same file path the credential view model writes to, so tenants saved
			// after a successful connection appear on the next Load.
			_jobCreadWriter = new JsonWriter<ListOfPreviouslyConnected>(PathHelper.GetSaveCredFilePath());
			CloseCommand = new RelayCommand(Close);
			ConnectTenantCommand = new RelayCommand<PerviousTentantCreadModel>(OnConnectTenant);
		}

		public void Load()
		{
			try
			{
				AllTenants.Clear();
				foreach (PreviouslyConnected connection in _jobCreadWriter.Read().Connections)
				{
					// Stored values are copied still encrypted; decryption is left to whoever
					// handles TenantSelected.
					AllTenants.Add(new PerviousTentantCreadModel
					{
						DomainName = connection.DomainName,
						EncryptedTenantId = connection.TantenId,
						EncryptedClientId = connection.ClientId,
						EncryptedSecret = connection.Secrate
					});
				}
				// Setting Search runs RefreshFiltered, so this also repopulates FilteredTenants
				// from the new AllTenants; without it the view would keep showing the previous
				// filtered list.
				Search = string.Empty;
				SelectedTenant = null;
			}
			catch (Exception)
			{
			}
		}

		public void Open()
		{
			Search = string.Empty;
			SelectedTenant = null;
			OpenAction?.Invoke();
		}

		private void Close()
		{
			SelectedTenant = null;
			CloseAction?.Invoke();
		}

		private void RefreshFiltered()
		{
			FilteredTenants.Clear();
			// Matching is a case-insensitive substring test on DomainName: a search of " abc "
			// trims to "abc" and keeps a domain containing "ABC". An empty or null search keeps
			// every tenant.
			string filter = _search?.Trim() ?? string.Empty;
			foreach (PerviousTentantCreadModel tenant in AllTenants)
			{
				if (string.IsNullOrEmpty(filter) || tenant.DomainName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					FilteredTenants.Add(tenant);
				}
			}
		}

		private async void OnConnectTenant(PerviousTentantCreadModel item)
		{
			if (item == null)
			{
				return;
			}
			try
			{
				IsLoading = true;
				if (this.TenantSelected != null)
				{
					await this.TenantSelected(item);
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// Runs whether the handler succeeded or threw, so CloseAction fires after every
				// attempt.
				IsLoading = false;
				Close();
			}
		}
	}
}
