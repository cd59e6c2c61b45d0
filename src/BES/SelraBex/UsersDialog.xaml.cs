/*
 * Shows the customers of one company request in a grid and lets the user filter them. For
 * automatic-enrollment data of one firm type, it also compares each customer's service reply with
 * a per-period table record to decide whether that record can be updated automatically. The
 * constructor copies the period and creation time from the CompanyInfoDto. FillUserList then loads
 * table records through BesManager, scores each customer with GetMarkBackDownPolicyDiff and sets
 * its flags and sync text. The filter handlers rebuild the grid source from CustomerList with a
 * compiled predicate. BtnSynchronize runs UpdateTableFields for each ticked row on a worker task,
 * stores the sync date once and reports the outcome on the UI thread, driving the loading panel
 * through the PanelLoading and message properties, which raise PropertyChanged.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelraBex.Controls;
using SelraBex.Lib.Api;
using SelraBex.Lib.Core;
using SelraBex.Lib.DataModel;
using SelraBex.Lib.Enums;
using SelraBex.Lib.Extensions;
using SelraBex.Lib.Utils;

namespace SelraBex
{
    /// <summary>
    /// Interaction logic for UsersDialog.xaml
    /// </summary>
    public partial class UsersDialog : MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Record key used by GetUserList to reload the request and by BtnSynchronize to store the
        /// sync date.
        /// </summary>
        private int _id;
        private DataFilterDto _filterDto;
        /// <summary>
        /// Request being shown; after a fully successful sync, FillUserList reads it again to
        /// rebuild the grid.
        /// </summary>
        public CompanyInfoDto CompanyInfoDto;
        /// <summary>
        /// Chosen by the request's group policy number and firm tax number; its FirmType decides
        /// whether the status controls appear at all.
        /// </summary>
        public BesApi UserBesApi;
        /// <summary>
        /// Both default to 0 when the request has no period. A 0 makes GetCustomerTableData load
        /// nothing and makes BtnSynchronize return at once.
        /// </summary>
        public int yearOfPeriod;
        public int monthOfPeriod;
        /// <summary>
        /// Request creation time trimmed to whole seconds; it is passed as the sync date to every
        /// update and to BesManager.UpdateSyncDate. When the request has no creation time it holds
        /// DateTime.MinValue, which is what Convert.ToDateTime returns for null.
        /// </summary>
        public DateTime createDT;
        /// <summary>
        /// Set to createDT after a sync whose date was stored, and to null when storing that date
        /// failed.
        /// </summary>
        public DateTime? CreateDateTimeProperty { get; set; }
        /// <summary>
        /// Table records for the firm code most recently passed to GetCustomerTableData.
        /// </summary>
        private List<AutoIndPendDto> autoIndPendDto;
        /// <summary>
        /// Subset of autoIndPendDto for the customer being processed; FillUserList uses only its
        /// first element.
        /// </summary>
        private List<AutoIndPendDto> filteredAutoIndPendDto;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Full, unfiltered set of rows. Filter shows a filtered copy, while the select and clear
        /// actions change flags here, so rows hidden by the filter are affected too.
        /// </summary>
        public ObservableCollection<CustomerInfo> CustomerList = new ObservableCollection<CustomerInfo>();

        private bool _panelLoading;

        /// <summary>
        /// Drops the sub-second part, so 10:15:30.750 becomes 10:15:30.000, and the result has
        /// DateTimeKind Unspecified. Every date comparison in this class goes through it, so
        /// milliseconds never decide which date is later.
        /// </summary>
        public DateTime FormatDateTime(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }
        
        /// <summary>
        /// Order matters here. UserBesApi and the period fields must be set before FillUserList,
        /// which reads the firm type and uses the period to load table data. The grid is filled
        /// before the filter text boxes are set, so any filtering triggered by setting the text
        /// runs on a populated list.
        /// </summary>
        public UsersDialog(int id, DataFilterDto filterDto, CompanyInfoDto companyInfoDto)
        {
            _id = id;
            _filterDto = filterDto;
            CompanyInfoDto = companyInfoDto;
            InitializeComponent();
            UserBesApi = BesManager.GetApi(companyInfoDto.RequestCompanyInfo.GroupPolicyNumber, companyInfoDto.FirmTaxNo);

            yearOfPeriod = (companyInfoDto.YearOfPer != null)? companyInfoDto.YearOfPer.Value: 0;
            monthOfPeriod = (companyInfoDto.MonthOfPer != null)? companyInfoDto.MonthOfPer.Value: 0;
            createDT = (companyInfoDto.CreateDateTime != null) ? (FormatDateTime(Convert.ToDateTime(companyInfoDto.CreateDateTime))): Convert.ToDateTime(companyInfoDto.CreateDateTime);
            FillUserList(companyInfoDto);

            // Incoming filter values are copied into the text boxes; empty ones leave the boxes
            // untouched.
            if (!String.IsNullOrEmpty(filterDto.NameSurname))
            {
                TxtNameSurname.Text = filterDto.NameSurname;
            }
            
            if (!String.IsNullOrEmpty(filterDto.IdentityNumber))
            {
                TxtIdentityNumber.Text = filterDto.IdentityNumber;
            }

            // An empty status leaves the combo box at its default. Otherwise the item whose index
            // equals the status value is selected, so the combo items are expected in status-value
            // order.
            if (filterDto.PolicyStatus == (int)BesPolicyStatus.Empty)
                return;

            if (!(CmbPolicyStatus.Items[(int)filterDto.PolicyStatus] is ComboBoxItem policyItem))
            return;
            policyItem.IsSelected = true;
        }

        /// <summary>
        /// Shows or hides the loading panel; the setter raises PropertyChanged on every assignment,
        /// even when the value is unchanged.
        /// </summary>
        public bool PanelLoading
        {
            get => _panelLoading;
            set
            {
                _panelLoading = value;
                RaisePropertyChanged("PanelLoading");
            }
        }

        /// <summary>
        /// Initial placeholder; BtnSynchronize replaces both panel messages before showing the
        /// panel.
        /// </summary>
        private string _panelMainMessage = "Main Loading Message";

        public string PanelMainMessage
        {
            get => _panelMainMessage;
            set
            {
                _panelMainMessage = value;
                RaisePropertyChanged("PanelMainMessage");
            }
        }

        private string _panelSubMessage = "Sub Loading Message";

        public string PanelSubMessage
        {
            get => _panelSubMessage;
            set
            {
                _panelSubMessage = value;
                RaisePropertyChanged("PanelSubMessage");
            }
        }

        /// <summary>
        /// Each read of these command properties builds a new DelegateCommand, so no command
        /// instance is shared between calls.
        /// </summary>
        public ICommand PanelCloseCommand
        {
            get
            {
                return new DelegateCommand(parameter =>
                {
                    PanelLoading = false;
                });
            }
        }

        public ICommand ShowPanelCommand
        {
            get
            {
                return new DelegateCommand(parameter =>
                {
                    PanelLoading = true;
                });
            }
        }

        public ICommand HidePanelCommand
        {
            get
            {
                return new DelegateCommand(parameter =>
                {
                    PanelLoading = false;
                });
            }
        }

        /// <summary>
        /// Prefixes the parameter with "Bilgi: " before showing it as the sub message.
        /// </summary>
        public ICommand ChangeSubMessageCommand
        {
            get
            {
                return new DelegateCommand(delegate(object newSubMessage)
                {
                    PanelSubMessage = $"Bilgi: {newSubMessage}";
                });
            }
        }

        /// <summary>
        /// Unlike ChangeSubMessageCommand, shows the parameter's text without any prefix.
        /// </summary>
        public ICommand ShowErrorSubMessageCommand
        {
            get
            {
                return new DelegateCommand(parameter =>
                {
                    PanelSubMessage = parameter.ToString();
                });
            }
        }

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; the name passed must match the
        /// property name exactly for bindings to refresh.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Every index in the array must be a valid column index of MetroDataGrid. Hiding uses
        /// Visibility.Hidden, and the same call with setVisible true restores the columns.
        /// </summary>
        public void GridColumnVisibility(int[] index, bool setVisible)
        {
            for (int i = 0; i < index.Length; ++i)
            {
                if (setVisible)
                {
                    MetroDataGrid.Columns[index[i]].Visibility = Visibility.Visible;
                }
                else
                {
                    MetroDataGrid.Columns[index[i]].Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Scores how a customer's service reply relates to its table record. The return codes are:
        /// -1 when the table status is empty, -2 when the table begin date is empty, -3 for a
        /// passive record with no end reason, -4 when a reply quit date needed for a comparison is
        /// missing, -5 when the change must be made by hand, 0 when there is nothing to change, and
        /// 1 when the record can be updated automatically. The early negatives return at once; -5,
        /// 0 and 1 pass through the two final checks, which can only turn a 0 into -5.
        /// </summary>
        public int GetMarkBackDownPolicyDiff(int tablePolicyStat, int tableEndReason, string tableBegDate, string tableEndDate, string replyQuitDate,
            int replyPolicyStat, int replyTablePolicyStat)
        {
            // Stays 0 unless a branch below decides otherwise.
            int backDownDifference = 0;
            int replyEndReason = 0;
            if (tablePolicyStat == (int) BesPolicyStatus.Empty)
            {
                // tabloda policy status değeri boş skip olacak
                return -1;
            }
            
            if (String.IsNullOrEmpty(tableBegDate))
            {
                // tastamam aktige basladigi tarihi bos ise skip olacak
                return -2;
            }
            
            // No table end date means the record is open, so only the active statuses and the
            // passive status are examined; other table statuses keep 0.
            if (String.IsNullOrEmpty(tableEndDate))
            {
                // Example: the table status is active, the reply status is Aliminda and the reply
                // quit date is one day after the table begin date. The comparison is positive, so
                // the result is 1. With the quit date one day before the begin date, the score
                // stays 0 until the final checks.
                if (tablePolicyStat == (int) BesPolicyStatus.AktifKatilimci || tablePolicyStat == (int) BesPolicyStatus.Aktif)
                {
                    // tabloda statu 1 veya 2 ise
                    if (replyPolicyStat == (int) BesPolicyStatus.Aliminda)
                    {
                        // servis cevabındaki statu 5 elarimda, bu durumda skip
                        if (String.IsNullOrEmpty(replyQuitDate))
                        {
                            return -4;
                        }

                        // The comparison is inclusive, so a quit date equal to the begin date, to
                        // the second, also gives 1.
                        if (DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                                FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                        {
                            backDownDifference = 1;
                        }
                    }
                    else if ((replyPolicyStat == (int) BesPolicyStatus.AktifKatilimci
                              && tablePolicyStat != (int) BesPolicyStatus.AktifKatilimci)
                             || (replyPolicyStat == (int) BesPolicyStatus.Aktif
                                 && tablePolicyStat != (int) BesPolicyStatus.Aktif)
                             || replyPolicyStat == (int) BesPolicyStatus.BireyselEmeklilikTazminatinda)
                    {
                        // servis cevabındaki statu 2 aktigi 1 e ceviriyor veya 1 aktigi 2 ye ceviriyor
                        // ya da servis cevabındaki statü hesaptan aktarıldı ise SKIP
                        backDownDifference = -5;
                    }
                    else if (replyPolicyStat == (int) BesPolicyStatus.GrupAktifKatilimciCocukHesabi ||
                             replyPolicyStat == (int) BesPolicyStatus.GrupKatilimciPlanKaldirim)
                    {
                        // Same inclusive comparison as for Aliminda, but here a late enough quit
                        // date means manual handling instead of 1.
                        if (String.IsNullOrEmpty(replyQuitDate))
                        {
                            return -4;
                        }
                        
                        if (DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                                FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                        {
                            // servis cevabındaki statu 4, 7 ve table begdate dan büyükse SKIP
                            backDownDifference = -5;
                        }
                    }
                }
                else if (tablePolicyStat == (int) BesPolicyStatus.Pasif)
                {
                    // An open passive record can only score -3, -5 or 0 here; it never reaches 1.
                    if (tableEndReason == (int) BesEndReason.Empty)
                    {
                        // tabloda bitiş nedeni boş ise skip
                        return -3;
                    }

                    if (tableEndReason == (int) BesEndReason.OtomatikKatilimci &&
                        replyPolicyStat != (int) BesPolicyStatus.GrupAktifKatilimciCocukHesabi)
                    {
                        // bitiş nedeni otomatik katılımcı ise ve servis cevabındaki status 4 değilse SKIP olacak 
                        backDownDifference = -5;
                    }
                }
            }
            else
            {
                // A table end date is present. Passive records are judged by their end reason, and
                // GrupAktifKatilimciCocukHesabi records by the reply status; any other table
                // status falls through with 0 to the final checks.
                if (tablePolicyStat == (int) BesPolicyStatus.Pasif)
                {
                    if (tableEndReason == (int) BesEndReason.Empty)
                    {
                        // tabloda bitiş nedeni boş ise skip
                        return -3;
                    }

                    // For DigerNedenler, an active reply gives 1 without any date check, while an
                    // Aliminda reply needs its quit date on or after the begin date.
                    if (tableEndReason == (int) BesEndReason.DigerNedenler)
                    {
                        if (replyPolicyStat == (int) BesPolicyStatus.AktifKatilimci ||
                            replyPolicyStat == (int) BesPolicyStatus.Aktif)
                        {
                            backDownDifference = 1;
                        }
                        else if (replyPolicyStat == (int) BesPolicyStatus.Aliminda)
                        {
                            if (String.IsNullOrEmpty(replyQuitDate))
                            {
                                return -4;
                            }

                            if (DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                                    FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                            {
                                backDownDifference = 1;
                            }
                        }
                        else if (replyPolicyStat == (int) BesPolicyStatus.GrupAktifKatilimciCocukHesabi ||
                                 replyPolicyStat == (int) BesPolicyStatus.GrupKatilimciPlanKaldirim)
                        {
                            if (String.IsNullOrEmpty(replyQuitDate))
                            {
                                return -4;
                            }

                            if (DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                                    FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                            {
                                backDownDifference = -5;
                            }
                        }
                        else if (replyPolicyStat == (int) BesPolicyStatus.BireyselEmeklilikTazminatinda)
                        {
                            backDownDifference = -5;
                        }
                    }
                    else if (tableEndReason == (int) BesEndReason.OtomatikKatilimci)
                    {
                        // Any reply status other than GrupAktifKatilimciCocukHesabi gives -5,
                        // Aliminda included; that one status leaves 0.
                        if (replyPolicyStat == (int) BesPolicyStatus.Aliminda)
                        {
                            backDownDifference = -5;
                        }
                        else if (replyPolicyStat != (int) BesPolicyStatus.GrupAktifKatilimciCocukHesabi)
                        {
                            backDownDifference = -5;
                        }
                    }
                    else if (tableEndReason == (int) BesEndReason.PlandanAyrilmaIstegi)
                    {
                        // Only an Aliminda reply changes the score for this end reason; any other
                        // reply leaves 0.
                        if (replyPolicyStat == (int) BesPolicyStatus.Aliminda)
                        {
                            backDownDifference = -5;
                        }
                    }
                    else if (tableEndReason == (int) BesEndReason.GrupKatilimciPlandanKaldirilma)
                    {
                        // An Aliminda reply with a quit date on or after the begin date is the
                        // only way to reach 1 for this end reason; GrupAktifKatilimciCocukHesabi
                        // with such a date gives -5 instead.
                        if (replyPolicyStat == (int) BesPolicyStatus.Aliminda)
                        {
                            if (String.IsNullOrEmpty(replyQuitDate))
                            {
                                return -4;
                            }

                            if (DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                                    FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                            {
                                backDownDifference = 1;
                            }
                        }
                        else if (replyPolicyStat == (int) BesPolicyStatus.AktifKatilimci ||
                                 replyPolicyStat == (int) BesPolicyStatus.Aktif ||
                                 replyPolicyStat == (int) BesPolicyStatus.BireyselEmeklilikTazminatinda)
                        {
                            backDownDifference = -5;
                        }
                        else if (replyPolicyStat == (int) BesPolicyStatus.GrupAktifKatilimciCocukHesabi)
                        {
                            if (String.IsNullOrEmpty(replyQuitDate))
                            {
                                return -4;
                            }

                            if (DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                                    FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                            {
                                backDownDifference = -5;
                            }
                        }
                    }
                    else if (tableEndReason == (int) BesEndReason.Olum)
                    {
                        // For Olum, only a Hesaptanaktarildi reply leaves 0; every other reply is
                        // -5.
                        if (replyPolicyStat != (int) BesPolicyStatus.Hesaptanaktarildi)
                        {
                            backDownDifference = -5;
                        }
                    }
                }
                else if (tablePolicyStat == (int) BesPolicyStatus.GrupAktifKatilimciCocukHesabi)
                {
                    // For this table status: an Aliminda reply with a late enough quit date gives
                    // 1, an active reply gives -5, and a GrupAktifKatilimciCocukHesabi or
                    // GrupKatilimciPlanKaldirim reply with a late enough quit date gives -5.
                    if (replyPolicyStat == (int) BesPolicyStatus.Aliminda)
                    {
                        if (String.IsNullOrEmpty(replyQuitDate))
                        {
                            return -4;
                        }

                        if (DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                                FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                        {
                            backDownDifference = 1;
                        }
                    }
                    else if (replyPolicyStat == (int) BesPolicyStatus.AktifKatilimci ||
                             replyPolicyStat == (int) BesPolicyStatus.Aktif)
                    {
                        backDownDifference = -5;
                    }
                    else if (replyPolicyStat == (int) BesPolicyStatus.GrupAktifKatilimciCocukHesabi ||
                             replyPolicyStat == (int) BesPolicyStatus.GrupKatilimciPlanKaldirim)
                    {
                        if (String.IsNullOrEmpty(replyQuitDate))
                        {
                            return -4;
                        }

                        if (DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                                FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                        {
                            backDownDifference = -5;
                        }
                    }
                }
            }

            // Final check: a reply whose table status differs from the record's turns an undecided
            // 0 into -5. A reply table status of 0 skips this check, and a score already set to 1
            // is kept even if the statuses differ.
            if ((backDownDifference == 0) && (replyTablePolicyStat != 0) && (replyTablePolicyStat != tablePolicyStat))
            {
                backDownDifference = -5;
            }

            // When both sides are passive, the reply status is mapped to an end reason, and a
            // known reason that differs from the table's turns 0 into -5. Example: reply status
            // Aliminda maps to DigerNedenler, so a table end reason of OtomatikKatilimci gives -5.
            if ((backDownDifference == 0) && (replyTablePolicyStat == (int) BesPolicyStatus.Pasif) &&
                replyTablePolicyStat == tablePolicyStat)
            {
                replyEndReason = ReplyTableEndReason(replyPolicyStat);
                if ((replyEndReason != (int) BesEndReason.Empty) && tableEndReason != replyEndReason)
                {
                    backDownDifference = -5;
                }
            }

            return backDownDifference;
        }

        /// <summary>
        /// Maps a reply policy status to the end reason a passive table record should carry.
        /// Unmapped statuses give BesEndReason.Empty; GetMarkBackDownPolicyDiff then skips its
        /// end-reason check, while FillUserList reports the data as unsuitable.
        /// </summary>
        public int ReplyTableEndReason(int status)
        {
            switch (status)
            {
                case (int) BesPolicyStatus.GrupAktifKatilimciCocukHesabi:
                    return (int) BesEndReason.OtomatikKatilimci;
                case (int) BesPolicyStatus.Aliminda:
                    return (int) BesEndReason.DigerNedenler;
                case (int) BesPolicyStatus.Hesaptanaktarildi:
                    return (int) BesEndReason.Olum;
                case (int) BesPolicyStatus.GrupKatilimciPlanKaldirim:
                    return (int) BesEndReason.GrupKatilimciPlandanKaldirilma;
                default:
                return (int) BesEndReason.Empty;

            }
        }

        /// <summary>
        /// Writes the reply into the table record identified by Id, using syncDate as the sync
        /// stamp, and returns BesManager's response. Inputs are checked first, and each failed
        /// check returns Success false with a description. Its write branches match the cases in
        /// which GetMarkBackDownPolicyDiff returns 1. When no branch applies, the initial response
        /// is returned with Success false and no description, so the caller counts the row as
        /// failed.
        /// </summary>
        public BaseResponse UpdateTableFields(int tablePolicyStat, int tableEndReason, string tableBegDate, string tableEndDate, string replyQuitDate,
            int replyPolicyStat, int Id, DateTime syncDate, int replyTablePolicyStat)
        {
            BaseResponse response = new BaseResponse()
            {
                Success = false
            };
            if (tablePolicyStat == (int) BesPolicyStatus.Empty)
            {
                response.Success = false;
                response.ErrorDescription = "Güncelleme işlemi sırasında uygun olmayan statü değeri";
                return response;
            }

            if (String.IsNullOrEmpty(tableBegDate))
            {
                response.Success = false;
                response.ErrorDescription = "Güncelleme işlemi sırasında uygun olmayan başlangıç tarihi değeri";
                return response;
            }

            // Only reply table statuses 1 to 3 are accepted; 0, negative values and 4 or more are
            // rejected before any write.
            if (replyTablePolicyStat <= 0 ||replyTablePolicyStat >= 4)
            {
                response.Success = false;
                response.ErrorDescription = "Güncelleme işlemi sırasında servis cevabında uygun olmayan statü değeri";
                return response;
            }

            // For an open record, only the active table statuses are handled, and they need a
            // reply quit date even when the reply is not Aliminda. The write passes the quit date,
            // syncDate, the reply table status and DigerNedenler to BesManager.UpdateStatus.
            if (String.IsNullOrEmpty(tableEndDate))
            {
                if (tablePolicyStat == (int)BesPolicyStatus.AktifKatilimci || tablePolicyStat == (int)BesPolicyStatus.Aktif)
                {
                    if (String.IsNullOrEmpty(replyQuitDate))
                    {
                        response.Success = false;
                        response.ErrorDescription = "Güncelleme işlemi sırasında servis cevabında uygun olmayan çıkış tarihi değeri";
                        return response;
                    }

                    if (replyPolicyStat == (int) BesPolicyStatus.Aliminda && DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                            FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                    {
                        response = BesManager.UpdateStatus(Id, Convert.ToDateTime(replyQuitDate), syncDate, replyTablePolicyStat,
                            (int) BesEndReason.DigerNedenler);
                    }
                }
            }
            else
            {
                if (tablePolicyStat == (int)BesPolicyStatus.Pasif)
                {
                    if (tableEndReason == (int)BesEndReason.Empty)
                    {
                        response.Success = false;
                        response.ErrorDescription = "Güncelleme işlemi sırasında uygun olmayan bitiş nedeni değeri";
                        return response;
                    }

                    // The quit date is required only for an Aliminda reply, since the active-reply
                    // path below writes without one.
                    if (String.IsNullOrEmpty(replyQuitDate) && replyPolicyStat == (int) BesPolicyStatus.Aliminda)
                    {
                        response.Success = false;
                        response.ErrorDescription = "Güncelleme işlemi sırasında servis cevabında uygun olmayan çıkış tarihi değeri";
                        return response;
                    }

                    // An active reply goes through UpdateStatusEndDateNull with an empty end
                    // reason. An Aliminda reply with a quit date on or after the begin date goes
                    // through UpdateEndDate with that date.
                    if (tableEndReason == (int)BesEndReason.DigerNedenler) {
                        if (replyPolicyStat == (int) BesPolicyStatus.AktifKatilimci ||
                            replyPolicyStat == (int) BesPolicyStatus.Aktif)
                        {
                            response = BesManager.UpdateStatusEndDateNull(Id, syncDate, replyTablePolicyStat, (int) BesEndReason.Empty);
                        }
                        else if (replyPolicyStat == (int) BesPolicyStatus.Aliminda &&
                                 DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                                     FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                        {
                            response = BesManager.UpdateEndDate(Id, Convert.ToDateTime(replyQuitDate), syncDate);
                        }
                    }
                    else if (tableEndReason == (int)BesEndReason.GrupKatilimciPlandanKaldirilma &&
                        replyPolicyStat == (int)BesPolicyStatus.Aliminda && DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                            FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                    {
                        // GrupKatilimciPlandanKaldirilma with an Aliminda reply and a late enough
                        // quit date is written the same way as the open active case, with end
                        // reason DigerNedenler.
                        response = BesManager.UpdateStatus(Id, Convert.ToDateTime(replyQuitDate), syncDate, replyTablePolicyStat,
                            (int) BesEndReason.DigerNedenler);
                    }
                }
                else if (tablePolicyStat == (int)BesPolicyStatus.GrupAktifKatilimciCocukHesabi)
                {
                    if (String.IsNullOrEmpty(replyQuitDate))
                    {
                        response.Success = false;
                        response.ErrorDescription = "Güncelleme işlemi sırasında servis cevabında uygun olmayan çıkış tarihi değeri";
                        return response;
                    }

                    if (replyPolicyStat == (int) BesPolicyStatus.Aliminda && DateTime.Compare(FormatDateTime(Convert.ToDateTime(replyQuitDate)),
                            FormatDateTime(Convert.ToDateTime(tableBegDate))) >= 0)
                    {
                        response = BesManager.UpdateStatus(Id, Convert.ToDateTime(replyQuitDate), syncDate, replyTablePolicyStat,
                            (int) BesEndReason.DigerNedenler);
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Sets the grid layout for the request's data type and firm type, then adds each customer
        /// to CustomerList, with table data and a sync description when status controls apply. It
        /// appends to CustomerList and assigns it as the grid source, so a refresh needs a new list
        /// first, as BtnSynchronize does.
        /// </summary>
        public void FillUserList(CompanyInfoDto companyInfoDto)
        {
            if (companyInfoDto == null)
            {
                // Without a request, the operation panel and the back-down filter are hidden,
                // along with columns 0, 8, 9, 12 and 13.
                Users.Margin = new Thickness(5, 0, 5, 5);
                Operations.Visibility = Visibility.Hidden;
                ShowOnlyBackDownStatusDiff.Visibility = Visibility.Hidden;
                GridColumnVisibility(new int[] {0, 8, 9, 12, 13}, false);
                return;
            }
            string firmCode = "";
            if (companyInfoDto.DataType == (byte)BesDataType.AutomaticEnrollment)
            {
                // Only automatic-enrollment data of this one firm type gets the operation panel.
                // The grid is moved down 33 units while the panel is visible, columns 8 and 9 are
                // hidden, and columns 0, 12 and 13 are shown.
                if (UserBesApi.FirmType == BesFirmType.Avivasa)
                {
                    Users.Margin = new Thickness(5, 33, 5, 5);
                    Operations.Visibility = Visibility.Visible;
                    ShowOnlyBackDownStatusDiff.Visibility = Visibility.Visible;
                    GridColumnVisibility(new int[] { 8, 9 }, false);
                    GridColumnVisibility(new int[] { 0, 12, 13 }, true);
                }
                else
                {
                    Users.Margin = new Thickness(5, 0, 5, 5);
                    Operations.Visibility = Visibility.Hidden;
                    ShowOnlyBackDownStatusDiff.Visibility = Visibility.Hidden;
                    GridColumnVisibility(new int[] { 0, 8, 9, 12, 13 }, false);
                }
            }
            else
            {
                Users.Margin = new Thickness(5, 0, 5, 5);
                Operations.Visibility = Visibility.Hidden;
                ShowOnlyBackDownStatusDiff.Visibility = Visibility.Hidden;
                GridColumnVisibility(new int[] { 0, 8, 9, 12, 13 }, false);
            }

            // Scratch value for ReplyTableEndReason, reused across customers.
            int replyEndReason = 0;
            foreach (var customerInfo in companyInfoDto.RequestCompanyInfo.CustomerInfo)
            {
                if (companyInfoDto.DataType == (byte) BesDataType.AutomaticEnrollment)
                {
                    if (UserBesApi.FirmType == BesFirmType.Avivasa)
                    {
                        customerInfo.CanShowStatusControls = true;
            
                        // Table data is reloaded only when the firm code differs from the previous
                        // customer's, so consecutive customers of one firm share one load; a firm
                        // that reappears after another firm is loaded again.
                        if (firmCode != customerInfo.CompanyRegistrationNumber)
                        {
                            GetCustomerTableData(customerInfo.CompanyRegistrationNumber);
                        }
                        firmCode = customerInfo.CompanyRegistrationNumber;
                        // Must follow GetCustomerTableData, since it filters the list that call
                        // loaded.
                        GetFilteredCustomerTableData(customerInfo.CustomerRegistrationNumber);
                        if (filteredAutoIndPendDto.Count > 0)
                        {
                            
                            // Only the first matching record is used.
                            var tableRecord = filteredAutoIndPendDto[0];
                
                            // Missing values become 0 or an empty string. Dates become strings in
                            // the current culture and are parsed back with Convert.ToDateTime
                            // under the same culture when compared.
                            customerInfo.TablePolicyStatus = (tableRecord.Status != null) ? tableRecord.Status.Value : 0;
                            customerInfo.TableEndReason = (tableRecord.EndReason != null) ? tableRecord.EndReason.Value : 0;
                            customerInfo.TableEndReasonDesc = tableRecord.EndReasonDesc;
                            customerInfo.TableSyncDate = (tableRecord.SyncDate != null) ? Convert.ToString(tableRecord.SyncDate) : String.Empty;
                            customerInfo.TableBegDate = (tableRecord.BegDate != null) ? Convert.ToString(tableRecord.BegDate) : String.Empty;
                            customerInfo.TableEndDate = (tableRecord.EndDate != null) ? Convert.ToString(tableRecord.EndDate) : String.Empty;
                            customerInfo.TableId = tableRecord.Id;
                
                            customerInfo.MarkBackDownDifference = GetMarkBackDownPolicyDiff(customerInfo.TablePolicyStatus,
                                customerInfo.TableEndReason, customerInfo.TableBegDate, customerInfo.TableEndDate,
                                customerInfo.ReplyQuitDate, customerInfo.ReplyPolicyStatus, customerInfo.ReplyTablePolicyStatus);
                            // && binds tighter than ||, so this holds when the request has a
                            // creation time and the record was either never synced or synced
                            // before that time, compared to the second. Only inside this window
                            // can a row be enabled, and only when its score is 1. For example, a
                            // record synced an hour before the request was created and scored 1 is
                            // enabled; the same record synced after creation falls to the branch
                            // below.
                            if (companyInfoDto.CreateDateTime != null && customerInfo.TableSyncDate == "" || (companyInfoDto.CreateDateTime != null && customerInfo.TableSyncDate != "" &&
                                                                   DateTime.Compare(FormatDateTime(Convert.ToDateTime(customerInfo.TableSyncDate)),
                                                                       FormatDateTime(companyInfoDto.CreateDateTime.Value)) < 0))
                            {
                                if (customerInfo.MarkBackDownDifference == 1)
                                {
                                    customerInfo.CanEnableStatusControls = true;
                                    customerInfo.SyncDescription = "Güncelleme işlemi için uygundur";
                                }
                                else
                                {
                                    customerInfo.CanEnableStatusControls = false;
                                    if (customerInfo.MarkBackDownDifference == -5)
                                    {
                                        customerInfo.SyncDescription = "Güncelleme işlemi manuel yapılmalıdır";
                                    }
                                    else if (customerInfo.MarkBackDownDifference == 0)
                                    {
                                        customerInfo.SyncDescription = "Mevcut data günceldir";
                                    }
                                    else
                                    {
                                        customerInfo.SyncDescription = "Güncelleme işlemi için data uygun değildir";
                                    }
                                }
                            }
                            else
                            {
                                // Outside the window nothing is selectable, and the text explains
                                // why. A score of 1 here is reported as up to date when reply and
                                // table statuses agree and, for passive records, so do their end
                                // reasons. Differing statuses are reported as manual, and a reply
                                // table status of 0 as unsuitable.
                                customerInfo.CanEnableStatusControls = false;
                                if (companyInfoDto.CreateDateTime == null)
                                {
                                    customerInfo.SyncDescription = "";
                                }
                                else if (customerInfo.MarkBackDownDifference == 0)
                                {
                                    customerInfo.SyncDescription = "Mevcut data günceldir";
                                }
                                else if (customerInfo.MarkBackDownDifference == 1)
                                {
                                    if (customerInfo.ReplyTablePolicyStatus != 0 && customerInfo.ReplyTablePolicyStatus == customerInfo.TablePolicyStatus)
                                    {
                                        if (customerInfo.ReplyTablePolicyStatus == (int) BesPolicyStatus.Pasif)
                                        {
                                            replyEndReason = ReplyTableEndReason(customerInfo.ReplyPolicyStatus);
                                            if (replyEndReason != (int) BesEndReason.Empty)
                                            {
                                                if (customerInfo.TableEndReason == replyEndReason)
                                                {
                                                    customerInfo.SyncDescription = "Mevcut data günceldir";
                                                }
                                            }
                                            else
                                            {
                                                customerInfo.SyncDescription = "Güncelleme işlemi için data uygun değildir";
                                            }
                                        }
                                        else
                                        {
                                            customerInfo.SyncDescription = "Mevcut data günceldir";
                                        }
                                    }
                                    else if (customerInfo.ReplyTablePolicyStatus != 0 && customerInfo.ReplyTablePolicyStatus != customerInfo.TablePolicyStatus)
                                    {
                                        customerInfo.SyncDescription = "Güncelleme işlemi manuel yapılmalıdır";
                                    }
                                    else
                                    {
                                        customerInfo.SyncDescription = "Güncelleme işlemi için data uygun değildir";
                                    }
                                }
                                else if (customerInfo.MarkBackDownDifference == -5)
                                {
                                    customerInfo.SyncDescription = "Güncelleme işlemi manuel yapılmalıdır";
                                }
                                else
                                {
                                    customerInfo.SyncDescription = "Güncelleme işlemi için data uygun değildir";
                                }
                            }
                        }
                        else
                        {
                            // No matching table record: the table fields are reset to 0 or empty
                            // and the row cannot be selected. The text is set only when the
                            // request has a creation time.
                            customerInfo.TablePolicyStatus = 0;
                            customerInfo.TableEndReason = 0;
                            customerInfo.TableEndReasonDesc = String.Empty;
                            customerInfo.TableSyncDate = String.Empty;
                            customerInfo.TableBegDate = String.Empty;
                            customerInfo.TableEndDate = String.Empty;
                            customerInfo.CanEnableStatusControls = false;
                            customerInfo.TableId = 0;
                            if (companyInfoDto.CreateDateTime != null)
                            {
                                customerInfo.SyncDescription = "Tabloda eşleşen katılımcı kaydı bulunamadı";
                            }
                        }
                    }
                    else
                    {
                        customerInfo.CanShowStatusControls = false;
                        customerInfo.CanEnableStatusControls = false;
                    }
                }
                else
                {
                    customerInfo.CanShowStatusControls = false;
                    customerInfo.CanEnableStatusControls = false;
                }

                // Every customer is added, whatever its flags.
                CustomerList.Add(customerInfo);
            }
            // Assigning the full list shows every row; no filter applies until Filter runs.
            MetroDataGrid.ItemsSource = CustomerList;
        }

        /// <summary>
        /// Reloads the request by _id and adds its customers to CustomerList without table data.
        /// Status controls are shown for the one firm type but never enabled. It returns quietly
        /// when nothing is found, and it does not clear CustomerList first.
        /// </summary>
        public void GetUserList(DateTime syncDate)
        {
            var companyInfoDto = BesManager.GetSingle(_id, BesParams.DefaultJsonSerializerSettings);
            if (companyInfoDto == null)
                return;
            foreach (var customerInfo in companyInfoDto.RequestCompanyInfo.CustomerInfo)
            {
                if (UserBesApi.FirmType == BesFirmType.Avivasa)
                {
                    customerInfo.CanShowStatusControls = true;
                }
                else
                {
                    customerInfo.CanShowStatusControls = false;
                }
                customerInfo.CanEnableStatusControls = false;

                CustomerList.Add(customerInfo);
            }
            MetroDataGrid.ItemsSource = CustomerList;
        }

        private void TxtNameSurname_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            Filter();
        }

        /// <summary>
        /// Resets the grid to the full list, then clears each filter control; index 0 of both combo
        /// boxes means no filter.
        /// </summary>
        private void BtnClear_OnClick(object sender, RoutedEventArgs e)
        {
            MetroDataGrid.ItemsSource = CustomerList;
            TxtNameSurname.Text = String.Empty;
            TxtIdentityNumber.Text = String.Empty;
            CmbPolicyStatus.SelectedIndex = 0;
            CmbFundChoice.SelectedIndex = 0;
            ShowOnlyStatusDiff.IsChecked = false;
            ShowOnlyBackDownStatusDiff.IsChecked = false;
        }

        private void TxtIdentityNumber_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            Filter();
        }

        private void CmbPolicyStatus_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Filter();
        }

        private void CmbFundChoice_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Filter();
        }

        /// <summary>
        /// Rebuilds the grid source from CustomerList by combining the active filters into one
        /// predicate that starts from True, so with no filter every row is shown. The source is a
        /// new List snapshot, so rows added to CustomerList later appear only after the next Filter
        /// call or reassignment. Returning on a null grid covers calls made before
        /// InitializeComponent has connected it.
        /// </summary>
        private void Filter()
        {
            if (MetroDataGrid == null)
                return;

            var filter = CollectFilter();
            var filterPredicate = PredicateBuilder.True<CustomerInfo>();

            if (!string.IsNullOrEmpty(filter.NameSurname))
            {
                // The closure reads the text box when the predicate runs, which is the same text
                // CollectFilter has just captured.
                filterPredicate = filterPredicate.And(t => t.NameSurname.InvariantContains(TxtNameSurname.Text));
            }

            if (!string.IsNullOrEmpty(filter.IdentityNumber))
            {
                filterPredicate = filterPredicate.And(t => t.IdentityNumber.InvariantContains(TxtIdentityNumber.Text));
            }

            // Null means index 0 was selected or no item was found.
            if (filter.FundChoice != null)
            {
                filterPredicate = filterPredicate.And(t => t.FundChoice == filter.FundChoice);
            }

            if (filter.PolicyStatus != null)
            {
                filterPredicate = filterPredicate.And(t => t.PolicyStatus == filter.PolicyStatus);
            }

            // Only a checked box adds a condition; the unchecked and indeterminate states filter
            // nothing.
            if (ShowOnlyStatusDiff.IsChecked != null)
            {
                if ((bool) ShowOnlyStatusDiff.IsChecked)
                {
                    filterPredicate = filterPredicate.And(t => t.MarkPolicyDifference == 1);
                }
            }
            
            if (ShowOnlyBackDownStatusDiff.IsChecked != null)
            {
                if ((bool)ShowOnlyBackDownStatusDiff.IsChecked)
                {
                    // A score of 1 marks rows that can be updated automatically, as decided by
                    // GetMarkBackDownPolicyDiff.
                    filterPredicate = filterPredicate.And(t => t.MarkBackDownDifference == 1);
                }
            }

            MetroDataGrid.ItemsSource = CustomerList.Where(filterPredicate.Compile()).ToList();
        }

        /// <summary>
        /// Reads the filter controls into a DTO. Each combo item's Tag holds the numeric value to
        /// match, and index 0 leaves the value null. The null checks guard calls made while the
        /// controls are not yet connected.
        /// </summary>
        private UserDialogFilterDto CollectFilter()
        {
            UserDialogFilterDto userFilter = new UserDialogFilterDto()
            {
                NameSurname = TxtNameSurname.Text,
                IdentityNumber = TxtIdentityNumber.Text,
            };

            if (CmbFundChoice != null)
                if (CmbFundChoice.SelectedIndex != 0)
                {
                    var fundItem = CmbFundChoice.SelectedItem as ComboBoxItem;
                    if (fundItem != null) 
                        userFilter.FundChoice = Convert.ToInt32(fundItem.Tag);
                }

            if (CmbPolicyStatus != null && CmbPolicyStatus.SelectedIndex != 0)
            {
                if (CmbPolicyStatus.SelectedItem is ComboBoxItem policyItem) 
                    userFilter.PolicyStatus = Convert.ToInt32(policyItem.Tag);
            }
            return userFilter;
        }

        private void ShowOnlyStatusDiff_OnChecked(object sender, RoutedEventArgs e)
        {
            Filter();
        }

        private void ShowOnlyStatusDiff_OnUnchecked(object sender, RoutedEventArgs e)
        {
            Filter();
        }

        /// <summary>
        /// The sender is the CheckBox in a grid row, and its DataContext is that row's
        /// CustomerInfo. The tick is copied to the CustomerList entry with the same CustomerGuid,
        /// but only when that entry is both shown and enabled; an indeterminate box converts to
        /// false.
        /// </summary>
        private void SelectUser_Click(object sender, RoutedEventArgs e)
        {
            var user = ((FrameworkElement) sender).DataContext as CustomerInfo;
            var checkBox = (CheckBox) sender;
            if (user == null)
                return;
            if (CustomerList == null)
                return;
            foreach (var cus in CustomerList)
            {
                if (cus.CustomerGuid == user.CustomerGuid && cus.CanEnableStatusControls && cus.CanShowStatusControls)
                {
                    cus.CanUpdateStatus = Convert.ToBoolean(checkBox.IsChecked);
                }
            }
        }

        /// <summary>
        /// Ticks every enabled row in the full list, including rows the current filter hides, then
        /// calls Filter to rebuild the grid source.
        /// </summary>
        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (CustomerList == null)
                return;
            foreach (var cus in CustomerList)
            {
                if (cus.CanEnableStatusControls && cus.CanShowStatusControls)
                {
                    cus.CanUpdateStatus = true;
                }
            }

            Filter();
        }

        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            ClearAll();
        }

        /// <summary>
        /// Unticks every enabled row and rebuilds the grid source. BtnSynchronize also calls it
        /// after a fully successful sync, before replacing CustomerList.
        /// </summary>
        public void ClearAll()
        {
            if (CustomerList == null)
                return;
            foreach (var cus in CustomerList)
            {
                if (cus.CanEnableStatusControls && cus.CanShowStatusControls)
                {
                    cus.CanUpdateStatus = false;
                }
            }

            Filter();
        }

        /// <summary>
        /// Always replaces autoIndPendDto. Without a valid period it stays an empty list, which
        /// sends every customer of that firm into the no-record branch of FillUserList. The last
        /// argument is passed as an empty string.
        /// </summary>
        public void GetCustomerTableData(string firmcode)
        {
            autoIndPendDto = new List<AutoIndPendDto>();
            if (yearOfPeriod <= 0 || monthOfPeriod <= 0)
                return;
            autoIndPendDto = BesManager.GetAllAutoIndPendData(firmcode, yearOfPeriod, monthOfPeriod, String.Empty);
        }

        /// <summary>
        /// Starts from an empty list, so a missing or empty autoIndPendDto yields no match rather
        /// than the previous customer's records.
        /// </summary>
        public void GetFilteredCustomerTableData(string perCodeFilter)
        {
            filteredAutoIndPendDto = new List<AutoIndPendDto>();
            if (autoIndPendDto == null)
                return;
            if (autoIndPendDto.Count <= 0)
                return;
            filteredAutoIndPendDto = BesManager.GetAutoIndPendDataFilter(autoIndPendDto, perCodeFilter);
        }

        /// <summary>
        /// Runs UpdateTableFields for every ticked row and stores the sync date once. Nothing
        /// happens without a period or at least one ticked row. The loop runs on a worker task
        /// while the loading panel stays up. The continuation runs on the UI thread through the
        /// synchronization context captured here.
        /// </summary>
        private void BtnSynchronize_Click(object sender, RoutedEventArgs e)
        {
            BaseResponse response = new BaseResponse()
            {
                Success = false
            };
            BaseResponse syncResponse = new BaseResponse()
            {
                Success = false
            };
            string message = String.Empty;
            string failureMessage = String.Empty;
            string successMessage = String.Empty;
            string syncFailureMessage = String.Empty;
            bool anySelected = false;
            if (CustomerList == null)
                return;
            if (monthOfPeriod <= 0)
                return;
            if (yearOfPeriod <= 0)
                return;

            foreach (var cus in CustomerList)
            {
                if (cus.CanUpdateStatus)
                {
                    anySelected = true;
                    break;
                }
            }
            
            if (!anySelected) 
                return;
            // Hides the panel's close button; the continuation closes the panel when the work
            // ends.
            PnlUserDialogLoading.btnClose.Visibility = Visibility.Hidden;
            PanelMainMessage = "Lütfen Bekleyiniz...";
            PanelSubMessage = "";
            ExecuteShowPanelCommand();
            Task.Factory.StartNew(() =>
            {
                ExecuteChangeSubMessageCommand("Güncelleme işlemi başlıyor...");
                // Pauses one second after the start message, before the first update.
                Thread.Sleep(1000);
                foreach (var cus in CustomerList)
                {
                    if (cus.CanUpdateStatus)
                    {
                        // createDT is passed as the sync date of every write. A row is ticked only
                        // if FillUserList enabled it, which needs a score of 1, so these are
                        // exactly the cases UpdateTableFields writes.
                        response = UpdateTableFields(cus.TablePolicyStatus, cus.TableEndReason, cus.TableBegDate, cus.TableEndDate, cus.ReplyQuitDate, cus.ReplyPolicyStatus, cus.TableId, createDT, cus.ReplyTablePolicyStatus);
                        if (!response.Success)
                        {
                            failureMessage += $"{Environment.NewLine}{cus.IdentityNumber}";
                        } else
                        {
                            successMessage += $"{Environment.NewLine}{cus.IdentityNumber}";
                        }
                    }
                }

                // With at least one failure, the sync date is stored only if some row succeeded.
                // Example: three ticked rows with one failure give a message listing the two
                // succeeded identity numbers, followed by the failed one. When every row fails,
                // UpdateSyncDate is not called and only failures are listed.
                if (failureMessage != String.Empty)
                {
                    if (successMessage != String.Empty)
                    {
                        syncResponse = BesManager.UpdateSyncDate(_id, createDT);
                        if (syncResponse.Success)
                        {
                            successMessage = "BES güncelleme işlemi başarıyla gerçekleştirilen personel kimlik numaraları:" + successMessage;
                            // CreateDateTimeProperty tracks whether the stored sync date equals
                            // createDT: it is set to createDT on success and to null when storing
                            // failed.
                            CreateDateTimeProperty = createDT;
                        }
                        else
                        {
                            syncFailureMessage = $"{Environment.NewLine}Güncelleme tarihi güncelleme işleminde hata!";
                            CreateDateTimeProperty = null;
                        }

                        message += successMessage;
                    }
                    // Failed identity numbers always come last, followed by any sync-date error
                    // text.
                    failureMessage = $"{Environment.NewLine}BES güncelleme işlemi gerçekleştirilemeyen personel kimlik numaraları:" + failureMessage + syncFailureMessage;
                    message += failureMessage;
                }
                else
                {
                    // All rows succeeded. The message stays empty when the sync date is stored,
                    // which the continuation reads as full success, and holds an error text
                    // otherwise.
                    syncResponse = BesManager.UpdateSyncDate(_id, createDT);
                    if (syncResponse.Success)
                    {
                        CreateDateTimeProperty = createDT;
                        syncFailureMessage = String.Empty;
                    }
                    else
                    {
                        syncFailureMessage = "Güncelleme işlemi seçilen tüm personel için güncelleme tarihinin güncellenmesi dışında başarı ile tamamlandı!";
                        CreateDateTimeProperty = null;
                    }
                    message = syncFailureMessage;
                }
                return message;
            }).ContinueWith(t =>
            {
                ExecutePanelCloseCommand();
                // t.Result is read only when the task did not fault, since reading Result on a
                // faulted task throws.
                if (t.IsFaulted)
                {
                    DialogManager.ShowModalMessageExternal(this, "Hata",
                        $"Güncelleme işlemi sırasında hata oluştu: {t.Exception.GetBaseException().Message}",
                        MessageDialogStyle.Affirmative, MetroLocalization.DialogLocalizationSettings);
                }
                else if (String.IsNullOrEmpty(t.Result))
                {
                    DialogManager.ShowModalMessageExternal(this, "Bilgi",
                        "Güncelleme işlemi seçilen tüm personel için başarı ile tamamlandı.",
                        MessageDialogStyle.Affirmative, MetroLocalization.DialogLocalizationSettings);
                    // After full success, the ticks are cleared, CustomerList is replaced, and
                    // FillUserList rebuilds it from the same request against table data loaded
                    // again, so the scores are recomputed. After a partial failure the list is
                    // left as it was.
                    ClearAll();
                    CustomerList = new ObservableCollection<CustomerInfo>();
                    FillUserList(CompanyInfoDto);
                }
                else
                {
                    DialogManager.ShowModalMessageExternal(this, "Hata",
                        t.Result,
                        MessageDialogStyle.Affirmative, MetroLocalization.DialogLocalizationSettings);
                }
                    
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ShowOnlyBackDownStatusDiff_Checked(object sender, RoutedEventArgs e)
        {
            Filter();
        }

        private void ShowOnlyBackDownStatusDiff_Unchecked(object sender, RoutedEventArgs e)
        {
            Filter();
        }

        /// <summary>
        /// These helpers check CanExecute(null) before executing; the sub-message helper passes its
        /// text as the command parameter.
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

        private void ExecuteChangeSubMessageCommand(string msg)
        {
            if (ChangeSubMessageCommand.CanExecute(null))
                ChangeSubMessageCommand.Execute(msg);
        }
    }
}
