/*
 * Main window for a list of company records. At startup it checks the database, the internet
 * connection and policy settings in the background, then loads the records of the latest period
 * into a grid. Each database or remote action follows the same pattern: show the loading panel,
 * run the work with Task.Factory.StartNew, then continue on the UI thread to close the panel, show
 * a dialog or re-query. Query rebuilds the shared CompanyInfoList from the current filter
 * controls. Row buttons send a record, query its remote result, show its users, delete it or
 * export its stored JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using SelraBex.Lib.Api;
using SelraBex.Lib.Core;
using SelraBex.Lib.DataModel;
using SelraBex.Lib.Enums;
using Newtonsoft.Json;
using NLog;
using NLog.Fluent;

namespace SelraBex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the loading panel properties below; each setter raises
        /// PropertyChanged so bound controls update.
        /// </summary>
        private bool _panelLoading;
        private string _panelMainMessage = "Main Loading Message";
        private string _panelSubMessage = "Sub Loading Message";

        /// <summary>
        /// Rows shown in MetroDataGrid. The grid is bound to this one instance, so it is only
        /// cleared and refilled, never replaced, and only on the UI thread inside continuations.
        /// </summary>
        public ObservableCollection<CompanyInfoDto> CompanyInfoList=new ObservableCollection<CompanyInfoDto>();

        public MainWindow()
        {
            InitializeComponent();
            // The grid source is assigned here, before DataContext, and the startup checks are
            // deferred to ContentRendered so they start only once the window has been drawn.
            MetroDataGrid.ItemsSource = CompanyInfoList;
            ContentRendered += MainWindow_ContentRendered;
            DataContext = this;

            // An empty BesParams.Vkn returns early and keeps the tax number filter visible; a
            // non-empty one falls through and hides that filter row.
            if (string.IsNullOrEmpty(BesParams.Vkn))
            {
                // muhasebeci
                return;
            }

            // müşteri
            // Müşteri teknik sorumlu Vkn bilgisini girmeyeceği için Muhasebeci Vkn'sini kullanıyoruz. Sadece kendi kayıtları görünmesini sağlamak için.
            // GrdFilter üzerindeki Vkn Filtresini gizliyoruz.
            GrdFilter.RowDefinitions[6].Height = new GridLength(0);
            // With the text box collapsed, CreateFilter still reads TxtTaxNumber.Text, which then
            // stays empty unless set elsewhere.
            LblTaxNumber.Visibility = Visibility.Collapsed;
            TxtTaxNumber.Visibility = Visibility.Collapsed;
        }

        #region IO

        /// <summary>
        /// Setting this raises PropertyChanged with the caller's name ("PanelLoading") through
        /// RaisePropertyChanged, so any binding on it refreshes.
        /// </summary>
        public bool PanelLoading {
            get => _panelLoading;
            set {
                _panelLoading = value;
                RaisePropertyChanged();
            }
        }
        
        /// <summary>
        /// Title line of the loading panel; callers set it before showing the panel.
        /// </summary>
        public string PanelMainMessage {
            get => _panelMainMessage;
            set {
                _panelMainMessage = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Detail line of the loading panel. It is also set from background tasks through
        /// ExecuteChangeSubMessageCommand.
        /// </summary>
        public string PanelSubMessage {
            get => _panelSubMessage;
            set {
                _panelSubMessage = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Each read of these command properties builds a new DelegateCommand, so no command state
        /// survives between calls.
        /// </summary>
        public ICommand PanelCloseCommand => new DelegateCommand(parameter =>
        { 
            PanelLoading = false;
        });

        public ICommand ShowPanelCommand => new DelegateCommand(parameter => { 
            PanelLoading = true;
        });

        public ICommand HidePanelCommand => new DelegateCommand(parameter => { 
            PanelLoading = false;
        });
        
        /// <summary>
        /// Adds the "Bilgi: " prefix to progress text. For example, "Gönderim yapılıyor..." is
        /// shown as "Bilgi: Gönderim yapılıyor...".
        /// </summary>
        public ICommand ChangeSubMessageCommand => new DelegateCommand(newSubMessage =>
        { 
            PanelSubMessage = $"Bilgi: {newSubMessage}";
        });
        
        /// <summary>
        /// Unlike ChangeSubMessageCommand, this uses the parameter's text as is, which lets the
        /// startup error text keep its own leading blank lines.
        /// </summary>
        public ICommand ShowErrorSubMessageCommand => new DelegateCommand(newSubMessage =>
        { 
            PanelSubMessage = newSubMessage.ToString();
        });

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, so setters need
        /// not pass a string.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Runs the startup checks. The close button stays hidden while they run, and is shown only
        /// when errors remain so the user can dismiss the panel.
        /// </summary>
        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            PanelMainMessage = "Ayarlar Kontrol Ediliyor";
            PanelSubMessage = "Lütfen Bekleyiniz...";
            PnlLoading.btnClose.Visibility = Visibility.Hidden;

            if (ShowPanelCommand.CanExecute(null))
                ShowPanelCommand.Execute(null);

            // The checks run off the UI thread, with a one-second pause after each progress
            // message. The task returns validator.ErrMessages for the continuation to display.
            Task.Factory.StartNew(() =>
            {
                ExecuteChangeSubMessageCommand("Veritabanı bağlantısı kontrol ediliyor...");
                var validator = new BesParamsValidator();
                Thread.Sleep(1000);
                
                validator.ValidateDbConnection();
                
                ExecuteChangeSubMessageCommand("İnternet bağlantısı kontrol ediliyor...");
                Thread.Sleep(1000);
                
                validator.ValidateInternetConnection();
                
                // Policy parameter validation runs last, after both connection checks, and its
                // messages join the same ErrMessages result.
                validator.ValidatePolicyParams();
                return validator.ErrMessages;
            }).ContinueWith(t =>
            {
                // The list loads whether or not errors were found; InitializeDataList itself
                // returns at once when the database cannot be reached.
                InitializeDataList();
                // The panel closes automatically only when BesParams reports no errors. Otherwise
                // it stays open and shows the error text.
                if (!BesParams.HasErrors)
                {
                    ExecutePanelCloseCommand();
                    return;
                }

                if (ShowErrorSubMessageCommand.CanExecute(null))
                    ShowErrorSubMessageCommand.Execute($"{Environment.NewLine}{Environment.NewLine}{t.Result}{Environment.NewLine}" +
                                                       "Kapat butonuna bastıktan sonra ayarlarınızı kontrol ediniz.");

                // The progress bar is hidden and the close button shown, so closing the panel is
                // left to the user.
                PnlLoading.progressBar.Visibility = Visibility.Hidden;
                PnlLoading.btnClose.Visibility = Visibility.Visible;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Fills the period combo box and loads the records of the latest period. If no periods are
        /// stored, the current month and year are used instead, so the combo is never empty.
        /// </summary>
        public void InitializeDataList()
        {
            if (!BesParams.CanConnectToDb) return;
            CompanyInfoList.Clear();
            var periods = BesManager.GetDistinctPeriods();
            if (!periods.Any())
            {
                periods.Add(new PeriodDto
                {
                    Month = BesParams.CurrentMonth,
                    Year = BesParams.CurrentYear
                });
            }
            // The current period is taken before the placeholder is inserted at index 0.
            // SelectedIndex 1 therefore selects this same period, and the records loaded below
            // match the selection.
            var currentPeriod = periods.First();
            CmbPeriods.ItemsSource = periods;
            CmbPeriods.DisplayMemberPath = "PerStr";
            CmbPeriods.SelectedValuePath = "PerStr";
            // Placeholder entry with Month 0 and Year 0. If it is selected, FillPeriodFilter
            // copies 0 and 0 into the filter.
            periods.Insert(0, new PeriodDto { Month = 0, Year = 0 });
            CmbPeriods.SelectedIndex = 1;

            var periodRecords = BesManager.GetAllInPeriod(currentPeriod.Year, currentPeriod.Month);
            // The property pattern is false both for null and for an empty list, so nothing is
            // added in either case.
            if (periodRecords is { Count: >= 1 })
            {
                foreach (var item in periodRecords)
                {
                    CompanyInfoList.Add(item);
                }
            }
        }

        #region Click

        /// <summary>
        /// Shows the users dialog for the clicked row. The row comes from the button's DataContext,
        /// and clicks on anything else are ignored.
        /// </summary>
        private void ShowUsers_OnClick(object sender, RoutedEventArgs e)
        {
            // ReSharper disable once PossibleNullReferenceException
            var button = (FrameworkElement)sender;
            if (button.DataContext is not CompanyInfoDto companyInfo) return;

            // The record is read again from storage with the default serializer settings rather
            // than taken from the grid row; a null result means it no longer exists.
            var storedCompanyInfo = BesManager.GetSingle(companyInfo.Id, BesParams.DefaultJsonSerializerSettings);
            if (storedCompanyInfo is null)
            {
                var sb = new StringBuilder();
                sb.Append("Görüntülenmek istenilen kayıt bulunamadı. Kayıt silinmiş olabilir.").Append(Environment.NewLine)
                    .Append("Sorgulama yaparak işlemi tekrar deneyiniz.");
                DialogManager.ShowModalMessageExternal(this, "Uyarı", sb.ToString(), MessageDialogStyle.Affirmative, MetroLocalization.DialogLocalizationSettings);
                return;
            }

            // ReSharper disable once ArrangeObjectCreationWhenTypeEvident
            var usersDialog = new UsersDialog(companyInfo.Id, CreateFilter(), storedCompanyInfo) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            usersDialog.ShowDialog();

            // A non-null CreateDateTimeProperty after the dialog closes triggers a re-query, so
            // the grid reflects changes made in the dialog.
            if (usersDialog.CreateDateTimeProperty != null)
            {
                Query();
            }
        }

        private void BtnQuery_OnClick(object sender, RoutedEventArgs e)
        {
            Query();
        }

        public void ShowUnhandledException(string exMsg)
        {
            DialogManager.ShowModalMessageExternal(this, 
                "Beklenmeyen bir hata oluştu!", 
            exMsg, 
                MessageDialogStyle.Affirmative, 
                MetroLocalization.DialogLocalizationSettings);
        }

        /// <summary>
        /// Re-reads the grid from the database using the current filter controls. The panel stays
        /// open until the continuation has refilled CompanyInfoList.
        /// </summary>
        private void Query()
        {
            if (!BesParams.CanConnectToDb)
                return;

            PnlLoading.btnClose.Visibility = Visibility.Hidden;
            PanelMainMessage = "Lütfen Bekleyiniz...";
            PanelSubMessage = "";
            if (ShowPanelCommand.CanExecute(null))
                ShowPanelCommand.Execute(null);

            // The filter is built here on the UI thread, because WPF controls can only be read
            // from the thread that owns them. The background task receives the finished DTO.
            var filter = CreateFilter();
            Task.Factory.StartNew(() => FilterData(filter)).ContinueWith(dbRecords =>
                {
                    // Clear and refill run on the UI thread through
                    // FromCurrentSynchronizationContext, because the grid is bound to this
                    // collection.
                    CompanyInfoList.Clear();
                    foreach (var item in dbRecords.Result)
                    {
                        CompanyInfoList.Add(item);
                    }

                    if (PanelCloseCommand.CanExecute(null))
                        PanelCloseCommand.Execute(null);
                }
                , TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Runs on a background thread. It forces a full collection before each query, then picks
        /// the serializer settings to use.
        /// </summary>
        private List<CompanyInfoDto> FilterData(DataFilterDto dto)
        {
            /*
             * Uygulama çok büyük hafıza tüketiyor. Her çalıştığında çöp toplama işlemi manuel tetikleniyor.
             */
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // TahsilatOnlyJsonSerializerSettings is the default; a filter with HasDetailFilter
            // switches to DefaultJsonSerializerSettings.
            var jsonSerializerSettings = BesParams.TahsilatOnlyJsonSerializerSettings;
            if (dto.HasDetailFilter)
                jsonSerializerSettings = BesParams.DefaultJsonSerializerSettings;

            return BesManager.GetAllBesData(dto, jsonSerializerSettings);
        }

        private DataFilterDto  CreateFilter()
        {
            // Empty or null texts become string.Empty, so no string field of the filter is left
            // null.
            var filter = new DataFilterDto
            {
                Vkn = string.IsNullOrEmpty(TxtTaxNumber.Text)? string.Empty: TxtTaxNumber.Text,
                FileName = string.IsNullOrEmpty(TxtFileName.Text) ? string.Empty : TxtFileName.Text,
                Firm = string.IsNullOrEmpty(TxtFirms.Text) ? string.Empty : TxtFirms.Text,
                IdentityNumber = string.IsNullOrEmpty(TxtIdentityNumber.Text) ? string.Empty : TxtIdentityNumber.Text,
                NameSurname = string.IsNullOrEmpty(TxtNameSurname.Text) ? string.Empty : TxtNameSurname.Text,
                GroupPolicyNo = string.IsNullOrEmpty(TxtGroupPolicyNo.Text) ? string.Empty : TxtGroupPolicyNo.Text,
                CollectionFileNumber = string.IsNullOrEmpty(TxtCollFileNumber.Text) ? string.Empty : TxtCollFileNumber.Text
            };
            // The combo-based fields are filled after the text fields; each Fill method handles
            // its own "all" choice.
            FillPeriodFilter(filter);
            FillDataTypeFilter(filter);
            FillContTypeFilter(filter);
            FillFileStatusFilter(filter);
            FillPolicyStatusFilter(filter);
            return filter;
        }

        /// <summary>
        /// Copies month and year from the selected period. A null selection, or a Month of -1,
        /// leaves the DTO's month and year untouched.
        /// </summary>
        private void FillPeriodFilter(DataFilterDto dto)
        {
            if (CmbPeriods.SelectedItem is not PeriodDto selectPeriodDto || selectPeriodDto.Month == -1) return;

            dto.Month = selectPeriodDto.Month;
            dto.Year = selectPeriodDto.Year;
        }

        private void FillDataTypeFilter(DataFilterDto dto)
        {
            // A combo item whose Tag is -1 means no restriction and maps to DataType.None. Any
            // other numeric tag, such as "2", is parsed by Enum.TryParse into the member with
            // value 2.
            if (CmbFileType.SelectedItem is ComboBoxItem cmbItem && Convert.ToInt32(cmbItem.Tag) != -1)
            {
                // If parsing fails, DataType keeps whatever value the DTO already had.
                if (Enum.TryParse(cmbItem.Tag.ToString(), out DataType dataType))
                    dto.DataType = dataType;
            }
            else
                dto.DataType = DataType.None;
        }
        
        /// <summary>
        /// Same mapping as FillDataTypeFilter: a tag of -1 maps to ContType.None, any other tag is
        /// parsed into ContType.
        /// </summary>
        private void FillContTypeFilter(DataFilterDto dto)
        {
            if (CmbContType.SelectedItem is ComboBoxItem cmbItem && Convert.ToInt32(cmbItem.Tag) != -1)
            {
                if (Enum.TryParse(cmbItem.Tag.ToString(), out ContType contType))
                    dto.ContType = contType;
            }
            else
                dto.ContType = ContType.None;
        }
        
        /// <summary>
        /// Same mapping for CmbWaiting into FileStatus, with -1 meaning FileStatus.None.
        /// </summary>
        private void FillFileStatusFilter(DataFilterDto dto)
        {
            if (CmbWaiting.SelectedItem is ComboBoxItem cmbItem && Convert.ToInt32(cmbItem.Tag) != -1)
            {
                if (Enum.TryParse(cmbItem.Tag.ToString(), out FileStatus fileStatus))
                    dto.FileStatus = fileStatus;
            }
            else
                dto.FileStatus = FileStatus.None;
        }
        
        /// <summary>
        /// Same mapping for CmbPolicyStatus into PolicyStatus, with -1 meaning PolicyStatus.None.
        /// </summary>
        private void FillPolicyStatusFilter(DataFilterDto dto)
        {
            if (CmbPolicyStatus.SelectedItem is ComboBoxItem cmbItem && Convert.ToInt32(cmbItem.Tag) != -1)
            {
                if (Enum.TryParse(cmbItem.Tag.ToString(), out PolicyStatus policyStatus))
                    dto.PolicyStatus = policyStatus;
            }
            else
                dto.PolicyStatus = PolicyStatus.None;
        }

        /// <summary>
        /// Index 1 of the period combo is the latest stored period, because index 0 holds the
        /// placeholder. The other combos return to their first item. A query then runs with the
        /// reset filter.
        /// </summary>
        private void BtnClear_OnClick(object sender, RoutedEventArgs e)
        {
            CmbPeriods.SelectedIndex = 1;
            TxtFileName.Text = string.Empty;
            TxtNameSurname.Text = string.Empty;
            TxtCollFileNumber.Text = string.Empty;
            TxtFirms.Text = string.Empty;
            TxtIdentityNumber.Text = string.Empty;
            CmbContType.SelectedIndex = 0;
            CmbFileType.SelectedIndex = 0;
            CmbPolicyStatus.SelectedIndex = 0;
            CmbWaiting.SelectedIndex = 0;
            TxtGroupPolicyNo.Text = string.Empty;
            TxtTaxNumber.Text = string.Empty;
            Query();
        }

        /// <summary>
        /// Exports the stored JSON of the selected grid row to a chosen folder; nothing happens if
        /// no row is selected.
        /// </summary>
        private void DownloadJsonsMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedRecord = MetroDataGrid.SelectedItem as CompanyInfoDto;
            if (selectedRecord is null)
                return;

            var folderDialog = new FolderBrowserDialog
            {
                ShowEditBox = false,
                BrowseShares = false
            };
            bool? result = folderDialog.ShowDialog();
            byte[] rawJsonBytes;

            // Both null and false from ShowDialog count as cancel, so stored bytes are fetched
            // only after a folder is chosen.
            if (result == null || result == false)
                return;

            BesManager.GetJsonBytes(selectedRecord.Id, out rawJsonBytes);

            if(rawJsonBytes != null)
            {
                // The bytes are decoded as UTF-8, parsed and re-serialized with indentation, then
                // written to "<FileName>.json". File.WriteAllText replaces a file of that name if
                // one exists.
                var jsonStr = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(Encoding.UTF8.GetString(rawJsonBytes)), Formatting.Indented);
                File.WriteAllText(Path.Combine(folderDialog.SelectedPath, $"{selectedRecord.FileName}.json"), jsonStr, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Opens the proxy settings dialog modally, but only when BesParams.ConnectionStatus is
        /// ProxyExists. Otherwise it returns at once.
        /// </summary>
        private void CheckProxyAuthentication()
        {
            if (BesParams.ConnectionStatus != ConnectionStatus.ProxyExists)
                return;

            var proxySettingsDialog = new ProxySettingsDialog
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            proxySettingsDialog.ShowDialog();
        }

        /// <summary>
        /// Sends the clicked record. CheckCanSend validates it and asks for confirmation, then the
        /// work runs in the background in three steps: read stored bytes, log in, send.
        /// </summary>
        private void BtnSend_OnClick(object sender, RoutedEventArgs e)
        {
            // ReSharper disable once PossibleNullReferenceException
            var button = (FrameworkElement)sender;
            if (button.DataContext is not CompanyInfoDto companyInfo) return;

            if (!CheckCanSend(companyInfo))
                return;

            PnlLoading.btnClose.Visibility = Visibility.Hidden;
            PanelMainMessage = "Lütfen Bekleyiniz...";
            PanelSubMessage = "";

            ExecuteShowPanelCommand();

            // The task returns a string: empty means success, otherwise it is the message for the
            // error dialog. Each step pauses one second after its progress text, so a full send
            // takes at least three seconds.
            Task.Factory.StartNew(() =>
            {
                byte[]? bytes;

                ExecuteChangeSubMessageCommand("Gönderim verileri alınıyor...");
                Thread.Sleep(1000);
                BesManager.GetJsonBytes(companyInfo.Id, out bytes);

                if (bytes is null)
                    return "Gönderim verileri bulunamadı. Göndermek istediğiniz kaydın silinmediğinden emin olunuz.";

                ExecuteChangeSubMessageCommand("BES oturumu açılıyor...");
                Thread.Sleep(1000);
                // The API is chosen by the record's group policy number and firm tax number, and
                // the same instance is used for both login and send.
                var besApi = BesManager.GetApi(companyInfo.RequestCompanyInfo.GroupPolicyNumber, companyInfo.FirmTaxNo);
                var loginResult = BesManager.Login(besApi);

                if (!loginResult.Success)
                    return $"BES oturum açma işlemi gerçekleştirilemedi{Environment.NewLine}{loginResult.ErrorDescription}";

                ExecuteChangeSubMessageCommand("Gönderim yapılıyor...");
                Thread.Sleep(1000);
                var rslt = BesManager.RequestBulkCustomerInfo(companyInfo.Id, bytes, besApi);

                if (rslt.Success)
                    return string.Empty;

                return $"BES gönderim işlemi gerçekleştirilemedi{Environment.NewLine}{rslt.ErrorDescription}";
            }).ContinueWith(t =>
            {
                // The panel is closed before either dialog is shown. Only a successful send
                // refreshes the grid.
                ExecutePanelCloseCommand();
                if (string.IsNullOrEmpty(t.Result))
                {
                    DialogManager.ShowModalMessageExternal(this, 
                        "Bilgi",
                        "Gönderim başarı ile tamamlandı.",
                        MessageDialogStyle.Affirmative, 
                        MetroLocalization.DialogLocalizationSettings);
                    Query();
                }
                else
                {
                    DialogManager.ShowModalMessageExternal(this, 
                        "Hata",
                        t.Result,
                        MessageDialogStyle.Affirmative, 
                        MetroLocalization.DialogLocalizationSettings);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Pre-check for the remote query. It needs a row, a database connection and a parameter
        /// check that returns no messages; it also runs the proxy check before returning true.
        /// </summary>
        private bool CheckCanQuery(CompanyInfoDto dto)
        {
            if (dto == null)
                return false;
            if (!BesParams.CanConnectToDb) return false;

            var api = BesManager.GetApi(dto.RequestCompanyInfo.GroupPolicyNumber, dto.FirmTaxNo);
            // ValidateParameters returns a message string, and any non-empty text counts as
            // failure and is shown to the user.
            var result = api.ValidateParameters();
            if (result.Length > 0)
            {
                DialogManager.ShowModalMessageExternal(this, 
                    "Hata", result, 
                    MessageDialogStyle.Affirmative, 
                    MetroLocalization.DialogLocalizationSettings);
                return false;
            }

            CheckProxyAuthentication();
            return true;
        }

        /// <summary>
        /// Makes the same checks as CheckCanQuery, then asks the user to confirm the send.
        /// </summary>
        private bool CheckCanSend(CompanyInfoDto dto)
        {
            if (dto == null)
                return false;

            if (!BesParams.CanConnectToDb) return false;
            
            var api = BesManager.GetApi(dto.RequestCompanyInfo.GroupPolicyNumber, dto.FirmTaxNo);
            var result = api.ValidateParameters();
            if (result.Length > 0)
            {
                DialogManager.ShowModalMessageExternal(this, "Hata", result, MessageDialogStyle.Affirmative, MetroLocalization.DialogLocalizationSettings);
                return false;
            }

            CheckProxyAuthentication();

            var confirmation = DialogManager.ShowModalMessageExternal(this, 
                "Uyarı",
                $"{dto.FileName} dosyası için gönderim yapılacaktır.{Environment.NewLine}" +
                "Devam etmek istiyor musunuz?",
                MessageDialogStyle.AffirmativeAndNegative, 
                MetroLocalization.DialogLocalizationSettings);

            // Any dialog result other than Negative counts as consent.
            return  confirmation != MessageDialogResult.Negative;
        }

        /// <summary>
        /// Queries the remote result for the clicked record after CheckCanQuery passes. As with
        /// sending, an empty result string leads to a re-query and any other text is shown in a
        /// dialog.
        /// </summary>
        private void BtnQueryBes_OnClick(object sender, RoutedEventArgs e)
        {
            // ReSharper disable once PossibleNullReferenceException
            var button = (FrameworkElement)sender;
            if (button.DataContext is not CompanyInfoDto companyInfo) return;

            if (!CheckCanQuery(companyInfo))
                return;

            PnlLoading.btnClose.Visibility = Visibility.Hidden;
            PanelMainMessage = "Lütfen Bekleyiniz...";
            PanelSubMessage = "";

            ExecuteShowPanelCommand();
            
            Task.Factory.StartNew(() =>
            {
                ExecuteChangeSubMessageCommand("BES oturumu açılıyor...");
                Thread.Sleep(1000);
                var besApi = BesManager.GetApi(companyInfo.RequestCompanyInfo.GroupPolicyNumber, companyInfo.FirmTaxNo);
                var loginResult = BesManager.Login(besApi);
                if (!loginResult.Success)
                {
                    return $"BES oturum açma işlemi gerçekleştirilemedi.{Environment.NewLine}{loginResult.ErrorDescription}";
                }

                ExecuteChangeSubMessageCommand("Sorgulama yapılıyor...");
                Thread.Sleep(1000);

                var result = BesManager.RespondBulkCustomerRequest(companyInfo.Id, besApi);

                // For this firm type a message is always returned, with Validations on success and
                // ErrorDescription on failure, so the result is shown to the user instead of
                // refreshing the grid.
                if (besApi.FirmType == BesFirmType.KocAllianz)
                {
                    if (result.Success)
                    {
                        return $"BES sorgulama sonucu{Environment.NewLine}{result.Validations}";
                    }

                    return $"BES sorgulama sonucu{Environment.NewLine}{result.ErrorDescription}";
                }

                if (result.Success)
                    return string.Empty;

                return $"BES sorgulama sonucu{Environment.NewLine}{result.ErrorDescription}";
            }).ContinueWith(t =>
            {
                ExecutePanelCloseCommand();
                if (string.IsNullOrEmpty(t.Result))
                {
                    Query();
                }
                else
                {
                    DialogManager.ShowModalMessageExternal(this, 
                        "Bilgi", 
                        t.Result, 
                        MessageDialogStyle.Affirmative, 
                        MetroLocalization.DialogLocalizationSettings);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Deletes the clicked record after two date rules and a confirmation; the delete itself
        /// runs in the background.
        /// </summary>
        private void BtnDelete_OnClick(object sender, RoutedEventArgs e)
        {
            if (!BesParams.CanConnectToDb) return;

            // ReSharper disable once PossibleNullReferenceException
            var button = (FrameworkElement)sender;
            if (button.DataContext is not CompanyInfoDto companyInfo) return;

            // Cevap tarihi dolu olanlar silinemezler
            if (companyInfo.AnsDate != null)
            {
                DialogManager.ShowModalMessageExternal(this, 
                    "Uyarı",
                    "Cevap tarihi dolu olan kayıtlar için silme işlemi yapılamaz.",
                    MessageDialogStyle.Affirmative, 
                    MetroLocalization.DialogLocalizationSettings);
                return;
            }

            // Gönderimi alınmış, cevap tarihi dolmamış olanlar 2 gün geçmeden silinemezler
            if(companyInfo.OperationDate != null)
            {
                // The difference is taken from today's midnight. For example, an OperationDate of
                // yesterday at 15:00 gives 0.375 days and is blocked, while two days ago at 15:00
                // gives 1.375 days and is allowed.
                var diff = DateTime.Today.Subtract(companyInfo.OperationDate.Value);

                if(diff.TotalDays <= 1)
                {
                    DialogManager.ShowModalMessageExternal(this, 
                        "Uyarı",
                        "Gönderi tarihi günün tarihinden 2 günden küçük olan kayıtlar için silme işlemi yapılamaz.",
                        MessageDialogStyle.Affirmative, 
                        MetroLocalization.DialogLocalizationSettings);
                    return;
                }
            }
            
            // Records that were sent name their send date in the confirmation; unsent records get
            // a plain deletion prompt.
            var alertMessage = companyInfo.OperationDate != null
                ? $"{companyInfo.FileName} dosyası {companyInfo.OperationDate.Value:dd.MM.yyyy} tarihinde BES sistemine gönderilmiştir." +
                  $"{Environment.NewLine}Silme işlemine devam etmek istiyor musunuz?"
                : $"{companyInfo.FileName} dosyası silenecektir.{Environment.NewLine}" +
                  "Devam etmek istiyor musunuz?";

            var confirmation = DialogManager.ShowModalMessageExternal(this, 
                "Uyarı", 
                alertMessage,
                MessageDialogStyle.AffirmativeAndNegative, 
                MetroLocalization.DialogLocalizationSettings);

            if (confirmation == MessageDialogResult.Negative)
                return;

            PnlLoading.btnClose.Visibility = Visibility.Hidden;
            PanelMainMessage = "Lütfen Bekleyiniz...";
            PanelSubMessage = "";

            ExecuteShowPanelCommand();

            // BesManager.Delete returns a result with Success and ErrorDescription. Success
            // refreshes the grid; failure shows the description.
            Task.Factory.StartNew(() => BesManager.Delete(companyInfo.Id)).ContinueWith(t =>
            {
                ExecutePanelCloseCommand();
                if (t.Result.Success)
                {
                    Query();
                }
                else
                {
                    DialogManager.ShowModalMessageExternal(this, 
                        "Hata",
                        $"Kayıt silme işlemi gerçekleştirilemedi.{Environment.NewLine}{t.Result.ErrorDescription}",
                        MessageDialogStyle.Affirmative, 
                        MetroLocalization.DialogLocalizationSettings);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        #endregion Click
        #region Panel Commands
        /// <summary>
        /// These wrappers check CanExecute before Execute, so callers avoid repeating that check.
        /// </summary>
        private void ExecuteShowPanelCommand()
        {
            if (ShowPanelCommand.CanExecute(null))
                ShowPanelCommand.Execute(null);
        }

        private void ExecutePanelCloseCommand()
        {
            if (PanelCloseCommand.CanExecute(null))
                PanelCloseCommand.Execute(null);
        }

        /// <summary>
        /// The message goes through ChangeSubMessageCommand, which adds the "Bilgi: " prefix;
        /// background tasks use it to report each step.
        /// </summary>
        private void ExecuteChangeSubMessageCommand(string msg)
        {
            if (ChangeSubMessageCommand.CanExecute(null))
                ChangeSubMessageCommand.Execute(msg);
        }
        #endregion Panel Commands
    }
}
