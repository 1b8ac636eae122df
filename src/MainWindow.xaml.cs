/*
 * The main window of a desktop tool that gathers data about one Team Foundation Server or Azure
 * DevOps source collection and, optionally, a target collection. The user picks an analysis kind
 * and scope with radio buttons, then chooses collections through picker dialogs; each choice
 * writes the private fields that Start later reads. BTNStartClick checks the version-year boxes
 * and the target project names, then PreProcess locks the controls. A BackgroundWorker then runs
 * Analyze, which builds a DiscoveryUtility from those fields and shares the errorMessages bag with
 * it; the completion handler reports the outcome. StopThreads cancels a run, and a separate
 * Decrypt button unpacks a produced archive.
 */
using DiscoveryUtilityUI.ViewModel;
using Microsoft.Win32;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.VisualStudio.Services.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Validation = System.Windows.Controls.Validation;

namespace DiscoveryUtilityUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region private members

        /// <summary>
        /// Filled only by the source picker through a ref parameter and handed to DiscoveryUtility;
        /// ResetControls leaves it in place, and the next confirmed source pick replaces it.
        /// </summary>
        private TfsTeamProjectCollection sourceTeamProjectCollection;
        /// <summary>
        /// A null value means no target was chosen, which makes
        /// ValidateTargetCollectionCommonProjects skip the project comparison; ResetControls and
        /// ResetTargetControls set it back to null.
        /// </summary>
        private TfsTeamProjectCollection targetTeamProjectCollection;
        /// <summary>
        /// A new picker is created on every click and stored here through a ref parameter.
        /// </summary>
        private TeamProjectPicker sourceTeamProjectPicker;
        private TeamProjectPicker targetTeamProjectPicker;
        /// <summary>
        /// The projects ticked in the multi-project picker; its length feeds the "Selected Source
        /// Projects" label.
        /// </summary>
        private ProjectInfo[] sourceProjectInfo;
        /// <summary>
        /// Filled only in ValidateTargetCollectionCommonProjects, with every project of the target
        /// collection rather than a user selection, and then passed to DiscoveryUtility.
        /// </summary>
        private ProjectInfo[] destinationProjectInfo;
        /// <summary>
        /// Copied from the text box when Start is clicked, so the worker reads a fixed value while
        /// the box stays disabled.
        /// </summary>
        private string versionControlFolderSpecificPath;
        private BackgroundWorker analysisWorker;
        /// <summary>
        /// Set from the three analysis-kind radio buttons at Start; if none is checked, both keep
        /// their earlier values, which are false after a reset.
        /// </summary>
        private bool isAnalyzeForDataSize;
        private bool isAnalyzeForConfigurationData;
        public static bool isExceptionThrown;
        /// <summary>
        /// Set by StopThreads, cleared at the start of each DoWork, and read by the completion
        /// handler to report cancellation.
        /// </summary>
        private bool isAborted = false;
        /// <summary>
        /// The value 1970-01-01 stands for "no date picked"; SetStartDate and ResetStartDate both
        /// fall back to it.
        /// </summary>
        private DateTime selectedStartDate = new DateTime(1970, 1, 1);
        /// <summary>
        /// The initial values true/true match RB_Both, which ResetControls also checks.
        /// </summary>
        private bool isWorkItem = true;
        private bool isVersionControl = true;
        private bool includeGitCommitInfo = false;

        /// <summary>
        /// True when the chosen collection's host is not one of the two cloud hosts tested in
        /// SetTFSVersionDetails; a true value makes a version year mandatory at Start.
        /// </summary>
        bool isSourceTFS = false;
        bool isTargetTFS = false;
        /// <summary>
        /// Copied from the UIValidation view model at Start; null when no year applies.
        /// </summary>
        int? sourceTfsVersionYear = null;
        int? targetTfsVersionYear = null;

        /// <summary>
        /// Replaced on every run by Analyze.
        /// </summary>
        DiscoveryUtility utility = null;
        /// <summary>
        /// Shared with DiscoveryUtility through a ref parameter so its workers can add messages
        /// concurrently; DoWork replaces it with a new bag at each run.
        /// </summary>
        private ConcurrentBag<string> errorMessages = new ConcurrentBag<string>();
        bool isError = false;

        #endregion
        /// <summary>
        /// The UIValidation view model set as DataContext backs the version-year boxes;
        /// SetTFSVersionDetails and BTNStartClick cast DataContext back to it and skip their
        /// view-model work if the cast gives null.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new UIValidation();

        }

        private void MainWindowClosed(object sender, EventArgs e)
        {
            // Ends the whole application, so any other open window, such as About, closes as well.
            Application.Current.Shutdown();
        }

        private void AboutClick(object sender, RoutedEventArgs e)
        {
            // Shown modelessly, so the main window stays usable.
            AboutUs aboutWindow = new AboutUs();
            aboutWindow.Show();

        }

        private void HelpClick(object sender, RoutedEventArgs e)
        {
            // Opens the help page with the system's default handler for the address.
            Process.Start("https://www.telvira.com/data-discovery-utility/");
        }

        /// <summary>
        /// Runs the multi-project picker for the source, then refreshes the label and result area.
        /// </summary>
        private void BTNSourceProjectClick(object sender, RoutedEventArgs e)
        {
            try
            {
                bool isCollectionSelected = SetCollectionAndProjectInfo(
                    ref sourceTeamProjectCollection,
                    ref sourceTeamProjectPicker,
                    LBLSourceCollectionName,
                    ref sourceProjectInfo,
                    ref isSourceTFS,
                    ListSourceProjects
                );

                // On a cancelled dialog, sourceProjectInfo keeps its earlier array, so the label
                // keeps showing the previous count; for example, 3 projects picked, then cancel,
                // still reads 3.
                if (sourceProjectInfo != null && sourceProjectInfo.Length > 0)
                {
                    LBLSelectSourceProjects.Content = "Selected Source Projects: " + sourceProjectInfo.Length.ToString();
                }

                // True only when the picker was confirmed with at least one project; stale result
                // and log links from an earlier run are hidden, and Start and Reset become usable.
                if (isCollectionSelected)
                {
                    LBL_Link.Text = " ";
                    LBL_Log_Link.Text = "";
                    BTNStart.IsEnabled = true;
                    BTNReset.IsEnabled = true;
                    LBLAnalysisResult.Content = "";
                    TBLink.Visibility = System.Windows.Visibility.Hidden;
                    Loglink.Visibility = System.Windows.Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                // Each handler in this window follows the same pattern: a ThreadAbortException is
                // swallowed, and any other exception is logged with its trace and rethrown.
                if (!(ex is ThreadAbortException))
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Exception at BTNSourceProjectClick:" + ex.StackTrace + "\n Because of:" + ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Returns true only when the dialog is not cancelled and at least one project was
        /// selected. Its ref parameters let it write the chosen collection, picker, project array
        /// and host-type flag straight into the caller's fields.
        /// </summary>
        private bool SetCollectionAndProjectInfo(ref TfsTeamProjectCollection teamProjectCollection,
            ref TeamProjectPicker teamProjectPicker,
            TextBlock labelCollection,
            ref ProjectInfo[] projectInfo,
                    ref bool isSourceTFS,
                    ListBox lstProjects)
        {
            try
            {
                teamProjectPicker = new TeamProjectPicker(TeamProjectPickerMode.MultiProject, false);
                var result = teamProjectPicker.ShowDialog();
                // TeamProjectPicker is a Windows Forms dialog, so its result is compared with the
                // Windows Forms DialogResult rather than the WPF one.
                if (System.Windows.Forms.DialogResult.Cancel != result)
                {
                    teamProjectCollection = teamProjectPicker.SelectedTeamProjectCollection;

                    // Decides whether the version-year panel is shown and clears any year typed
                    // for an earlier collection before the new collection is displayed.
                    SetTFSVersionDetails(teamProjectCollection, ref isSourceTFS, ref SourceTFSVersionInfo, ref SourceTfsVersionTextBox, true);

                    labelCollection.Text = teamProjectCollection.Uri.AbsoluteUri;
                    // Cleared before refilling so names from an earlier pick do not pile up.
                    lstProjects.Items.Clear();
                    projectInfo = teamProjectPicker.SelectedProjects;

                    foreach (ProjectInfo p in projectInfo)
                    {
                        lstProjects.Items.Add(p.Name);
                    }

                    // With zero projects this falls through to false, although the collection
                    // label and the project array have already been updated.
                    if (lstProjects.Items.Count > 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!(ex is ThreadAbortException))
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Exception at SetCollectionAndProjectInfo:" + ex.StackTrace + "\n Because of:" + ex.Message);
                    throw ex;
                }
            }
            return false;
        }

        /// <summary>
        /// The target picker runs in NoProject mode: only a collection is chosen, and its projects
        /// are compared with the source names when Start is clicked.
        /// </summary>
        private void SetCollectionAndProjectInfoForTarget(ref TfsTeamProjectCollection teamProjectCollection,
           ref TeamProjectPicker teamProjectPicker, ref bool isTargetTFS,
            TextBlock labelCollection)
        {

            try
            {
                teamProjectPicker = new TeamProjectPicker(TeamProjectPickerMode.NoProject, false);
                var result = teamProjectPicker.ShowDialog();
                if (System.Windows.Forms.DialogResult.Cancel != result)
                {
                    teamProjectCollection = teamProjectPicker.SelectedTeamProjectCollection;

                    SetTFSVersionDetails(teamProjectCollection, ref isTargetTFS, ref TargetTFSVersionInfo, ref TargetTfsVersionTextBox, false);

                    labelCollection.Text = teamProjectCollection.Uri.AbsoluteUri;
                }

            }
            catch (Exception ex)
            {
                if (!(ex is ThreadAbortException))
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Exception at SetCollectionAndProjectInfoForTarget:" + ex.StackTrace + "\n Because of:" + ex.Message);
                    throw ex;
                }
            }

        }

        /// <summary>
        /// Classifies the collection by the authority part of its URI. For example, an authority
        /// containing "dev.azure.com" gives isTFS false and hides the panel, while any other server
        /// name gives true and shows the panel asking for a version year. The match uses Contains,
        /// so the text may appear anywhere in the authority. The box and the matching view-model
        /// year are cleared so that a year entered for an earlier collection is not reused.
        /// </summary>
        void SetTFSVersionDetails(TfsTeamProjectCollection teamProjectCollection, ref bool isTFS, ref StackPanel TfsVersionInfo, ref TextBox TfsVersionTextBox, bool isSource)
        {
            var host = teamProjectCollection.Uri.Authority;
            isTFS = !(host.Contains("visualstudio.com") || host.Contains("dev.azure.com"));
            TfsVersionTextBox.Clear();

            if (isTFS)
            {
                TfsVersionInfo.Visibility = Visibility.Visible;
            }
            else
            {
                TfsVersionInfo.Visibility = Visibility.Hidden;
            }

            // If DataContext is not a UIValidation, only the text box is cleared.
            var viewModel = this.DataContext as UIValidation;
            if (viewModel != null)
            {
                if (isSource)
                    viewModel.SourceYearInput = null;
                else
                    viewModel.TargetYearInput = null;
            }

        }
        private void BTNTargetProjectClick(object sender, RoutedEventArgs e)
        {

            try
            {
                // Unlike the source picker, there is no return value: a cancelled dialog leaves
                // every target field as it was.
                SetCollectionAndProjectInfoForTarget(ref targetTeamProjectCollection, ref targetTeamProjectPicker, ref isTargetTFS,
                   LBLTargetCollectionName);
            }
            catch (Exception ex)
            {
                if (!(ex is ThreadAbortException))
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Exception at BTNTargetProjectClick:" + ex.StackTrace + "\n Because of:" + ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Shows or hides the folder-path input together with its panel.
        /// </summary>
        private void changeVisibilityFolderSpecificPath(System.Windows.Visibility visibility)
        {
            stackPanelFolderSpecificChangesetCount.Visibility = visibility;
            textboxVersionControlFolderSpecificPath.Visibility = visibility;
        }
        /// <summary>
        /// Selecting work items only: the folder path is emptied so that a hidden value cannot
        /// reach the worker, and Git commit information is switched off and hidden.
        /// </summary>
        private void AnalyzeWorkItem(object sender, RoutedEventArgs e)
        {

            ChangeSourceCollectionVisibility(Visibility.Visible);
            changeVisibilityFolderSpecificPath(Visibility.Hidden);
            textboxVersionControlFolderSpecificPath.Text = "";

            this.isWorkItem = true;
            this.isVersionControl = false;
            this.includeGitCommitInfo = false;
            CB_GitCommitInfo.IsChecked = false;
            StackPanelGitCommitCheckBox.Visibility = Visibility.Hidden;
            StartDate.Visibility = Visibility.Visible;

        }
        /// <summary>
        /// The start-date panel is hidden, but SetStartDate still reads the date picker at Start,
        /// so a date picked earlier is still passed on.
        /// </summary>
        private void AnalyzeVersionControl(object sender, RoutedEventArgs e)
        {
            ChangeSourceCollectionVisibility(Visibility.Visible);
            this.isWorkItem = false;
            this.isVersionControl = true;
            changeVisibilityFolderSpecificPath(Visibility.Visible);

            StackPanelGitCommitCheckBox.Visibility = Visibility.Visible;
            StartDate.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Both scopes: the folder path, the commit checkbox and the start date are all offered.
        /// </summary>
        private void AnalyzeWorkItemAndVersionControl(object sender, RoutedEventArgs e)
        {
            ChangeSourceCollectionVisibility(Visibility.Visible);
            this.isWorkItem = true;
            this.isVersionControl = true;
            changeVisibilityFolderSpecificPath(Visibility.Visible);

            StackPanelGitCommitCheckBox.Visibility = Visibility.Visible;
            StartDate.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Returns the date to the 1970-01-01 default and hides the picker; called from
        /// ResetControls.
        /// </summary>
        private void ResetStartDate()
        {
            selectedStartDate = new DateTime(1970, 1, 1);

            DatePickerField.SelectedDate = null;

            StartDate.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// An empty picker maps to the 1970-01-01 default, so the worker always receives a date.
        /// </summary>
        private void SetStartDate()
        {
            if (DatePickerField.SelectedDate.HasValue)
            {
                selectedStartDate = DatePickerField.SelectedDate.Value;
            }
            else
            {
                selectedStartDate = new DateTime(1970, 1, 1);
            }
        }

        /// <summary>
        /// Checking the box counts only while version control is in scope; with work items only,
        /// includeGitCommitInfo stays false even though the box is ticked.
        /// </summary>
        private void HandleCheckCommitInfo(object sender, RoutedEventArgs e)
        {
            if (isVersionControl)
            {
                includeGitCommitInfo = true;
            }
            else
            {
                includeGitCommitInfo = false;
            }
        }

        private void HandleUncheckCommitInfo(object sender, RoutedEventArgs e)
        {
            includeGitCommitInfo = false;
        }

        /// <summary>
        /// Steps run in this order: version-year check, copying of the years, target project
        /// comparison, PreProcess, then the worker. Both checks return before PreProcess, so an
        /// early stop leaves the controls enabled.
        /// </summary>
        private void BTNStartClick(object sender, RoutedEventArgs e)
        {
            if (IsTFSVersionTextBoxNotValid())
            {
                // The box has only an OK button, so closing it leads to the return and the run
                // does not start.
                if (MessageBox.Show("Please specify valid TFS version before proceeding", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning)
                    == MessageBoxResult.OK) { return; }
            }

            // Runs on the UI thread. Because this handler already runs there, the copy finishes
            // before the next step, and the worker then reads the plain fields instead of the view
            // model.
            this.Dispatcher.Invoke(() =>
            {
                var viewModel = this.DataContext as UIValidation;
                if (viewModel != null)
                {
                    sourceTfsVersionYear = viewModel.SourceYearInput;
                    targetTfsVersionYear = viewModel.TargetYearInput;
                }
            });

            // Returns before any control is locked when the user declines to go on with missing
            // target projects.
            if (!ValidateTargetCollectionCommonProjects())
                return;

            PreProcess();
            try
            {
                // IsChecked is a nullable bool read with .Value; if none of the three buttons is
                // checked, both flags keep their earlier values.
                if (RBForDataSize.IsChecked.Value)
                {
                    isAnalyzeForDataSize = true;
                    isAnalyzeForConfigurationData = false;
                }
                else if (RBForConfigurationData.IsChecked.Value)
                {
                    isAnalyzeForDataSize = false;
                    isAnalyzeForConfigurationData = true;
                }
                else if (RBForSizeAndConfigurationData.IsChecked.Value)
                {
                    isAnalyzeForDataSize = true;
                    isAnalyzeForConfigurationData = true;
                }

                versionControlFolderSpecificPath = textboxVersionControlFolderSpecificPath.Text;


                // A new worker is made for each run, so handlers are attached to a fresh instance
                // and never stack up.
                analysisWorker = new BackgroundWorker();
                analysisWorker.DoWork += AnalysisWorkerDoWork;
                analysisWorker.RunWorkerCompleted += AnalysisWorkerRunWorkerCompleted;
                // Needed so that CancelAsync in StopThreads is allowed on this worker.
                analysisWorker.WorkerSupportsCancellation = true;
                analysisWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                if (!(ex is ThreadAbortException))
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Exception at Start_Click:" + ex.StackTrace + "\n Because of:" + ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The source box is checked first, and only the first invalid box is handled. A box counts
        /// as invalid when its collection is classified as TFS and the box is empty or carries a
        /// WPF validation error.
        /// </summary>
        private bool IsTFSVersionTextBoxNotValid()
        {
            bool isSourceTFSInValid = (isSourceTFS && string.IsNullOrEmpty(SourceTfsVersionTextBox.Text)) || (isSourceTFS && Validation.GetHasError(SourceTfsVersionTextBox));
            if (isSourceTFSInValid)
            {
                HandleValidationForTFSVersionTextBox(SourceTfsVersionTextBox);
                return true;
            }
            bool isTargetTFSInValid = (isTargetTFS && string.IsNullOrEmpty(TargetTfsVersionTextBox.Text)) || (isTargetTFS && Validation.GetHasError(TargetTfsVersionTextBox));
            if (isTargetTFSInValid)
            {
                HandleValidationForTFSVersionTextBox(TargetTfsVersionTextBox);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Empties the box and sets ValidatesOnTargetUpdated on its YearValidationRule, so the rule
        /// also runs when the binding updates the target and the error is shown on the empty box.
        /// </summary>
        private void HandleValidationForTFSVersionTextBox(TextBox TfsVersionTextBox)
        {
            TfsVersionTextBox.Text = string.Empty;
            var bindingExpression = TfsVersionTextBox.GetBindingExpression(TextBox.TextProperty);
            if (bindingExpression != null)
            {
                foreach (var rule in bindingExpression.ParentBinding.ValidationRules)
                {
                    if (rule is YearValidationRule)
                    {
                        ((YearValidationRule)rule).ValidatesOnTargetUpdated = true;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Locks every input that feeds the run so its fields stay fixed until
        /// PostProcessAfterResult undoes this.
        /// </summary>
        private void PreProcess()
        {
            // The date is read here, before the controls are locked and the worker starts.
            SetStartDate();
            BTNStart.IsEnabled = false;
            BTNSourceProject.IsEnabled = false;
            BTNTargetProject.IsEnabled = false;

            BTNReset.Visibility = System.Windows.Visibility.Hidden;
            BTNCancel.Visibility = System.Windows.Visibility.Visible;

            SourceTfsVersionTextBox.IsEnabled = false;
            TargetTfsVersionTextBox.IsEnabled = false;

            CB_GitCommitInfo.IsEnabled = false;
            ChangeIsEnabledRadioButtons(false);
            textboxVersionControlFolderSpecificPath.IsEnabled = false;

            LBLAnalysisResult.Content = "Started analyzing, please wait.....";
            LBLAnalysisResult.Foreground = System.Windows.Media.Brushes.Red;
            PBStatus.Visibility = System.Windows.Visibility.Visible;

        }

        /// <summary>
        /// Runs on the worker's background thread, so blocking here does not freeze the window. The
        /// flags and the bag are reset first so results from an earlier run cannot leak into this
        /// one. An exception from Analyze comes out of Wait wrapped in an AggregateException, is
        /// rethrown, and reaches the completion handler as e.Error.
        /// </summary>
        private void AnalysisWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {

                Logger.WriteToLog(ELogLevel.DEBUG, "Start UIThread_DoWork");
                isAborted = isError = false;
                errorMessages = new ConcurrentBag<string>();

                Task t = Task.Factory.StartNew(() => Analyze(ref errorMessages));

                //Doing like this instead of Task.WhenAll helps us not using async-await
                t.Wait();

                // Errors collected without being thrown are counted, joined one per line into the
                // log, and turned into isError for the completion handler.
                if (errorMessages.Count > 0)
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, errorMessages.Count.ToString() + " exceptions have been generated::\n" + string.Join("\n", errorMessages.ToArray()));
                    isError = true;
                }

                //Cleanup
                while (errorMessages.TryTake(out _)) ;

                Logger.WriteToLog(ELogLevel.DEBUG, "End UIThread_DoWork");

            }
            catch (Exception ex)
            {
                if (!(ex is ThreadAbortException))
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Exception at UIThread_DoWork:" + ex.StackTrace + "\n Because of:" + ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Returns true when no target is chosen, when every source project name exists in the
        /// target, or when the user confirms the dialog. For example, source {A, B, C} and target
        /// {A, C, D} give Except = {B}, so B is listed. The names are compared as exact strings,
        /// and Except drops duplicates.
        /// </summary>
        private bool ValidateTargetCollectionCommonProjects()
        {
            try
            {

                if (targetTeamProjectCollection != null)
                {
                    // Also stores the target's full project list in the field that Analyze passes
                    // on.
                    destinationProjectInfo = SoapClient.GetCollectionProjects(targetTeamProjectCollection);

                    List<string> sourceProjName = new List<string>();
                    List<string> destinationProjName = new List<string>();

                    // Start is enabled only after a source pick with at least one project, which
                    // fills sourceProjectInfo.
                    foreach (ProjectInfo i in sourceProjectInfo)
                    {
                        sourceProjName.Add(i.Name);
                    }
                    foreach (ProjectInfo i in destinationProjectInfo)
                    {
                        destinationProjName.Add(i.Name);
                    }

                    List<string> notAvailableProjects = sourceProjName.Except(destinationProjName).ToList();


                    if (notAvailableProjects.Any())
                    {
                        // Shows the list of missing target projects that need to be created.
                        ConfirmationDialog dialog = new ConfirmationDialog(notAvailableProjects);
                        // A null dialog result counts as declining.
                        if (dialog.ShowDialog().GetValueOrDefault())
                        {
                            return true;
                        }
                        else { return false; }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!(ex is ThreadAbortException))
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Exception at ValidateTargetCollectionCommonProjects:" + ex.StackTrace + "\n Because of:" + ex.Message);
                    throw ex;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs inside the task started by DoWork and builds the analysis from the fields fixed at
        /// Start; passing the bag by ref lets DiscoveryUtility add to the same bag that DoWork
        /// counts afterwards.
        /// </summary>
        private void Analyze(ref ConcurrentBag<string> errorMessages)
        {
            try
            {

                utility = new DiscoveryUtility(sourceTeamProjectCollection, sourceProjectInfo,
                                            targetTeamProjectCollection, destinationProjectInfo, isAnalyzeForDataSize,
                                            isAnalyzeForConfigurationData, isWorkItem, isVersionControl,
                                            includeGitCommitInfo,
                                            isSourceTFS, isTargetTFS, sourceTfsVersionYear, targetTfsVersionYear,
                                            versionControlFolderSpecificPath,
                                            ref errorMessages,
                                            selectedStartDate
                                            );

                utility.DoAnalysis();

            }
            catch (Exception e)
            {
                if (!(e is ThreadAbortException))
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Exception at analysis:" + e.StackTrace + "\n Because of:" + e.Message);
                    throw e;
                }
            }
        }

        private void AnalysisWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The order of checks matters. An error result, collected or thrown, wins over
            // cancellation, so a run that is cancelled after errors still shows the log link. The
            // zip link is shown only when there is neither an error nor a cancellation.
            if (isError || e.Error != null)
            {
                // Both the log and the zip links are shown for a failed run.
                LBLAnalysisResult.Content = "Analysis Completed With Error";
                DisplayResultWithLogLinks();
            }
            else if (isAborted || ((App)Application.Current).isExceptionThrown)
            {
                // No link is shown for a cancelled run.
                LBLAnalysisResult.Content = "Analysis Cancelled";
            }
            else
            {
                // Only a clean run shows the zip link alone.
                LBLAnalysisResult.Content = "Analysis Completed";
                DisplayResultWithZipFile();
            }
            // Runs in all three branches, so the inputs are unlocked whatever the outcome.
            PostProcessAfterResult();
        }

        /// <summary>
        /// Reverses PreProcess except for Start, which this method does not touch.
        /// </summary>
        private void PostProcessAfterResult()
        {
            BTNSourceProject.IsEnabled = true;
            BTNTargetProject.IsEnabled = true;

            SourceTfsVersionTextBox.IsEnabled = true;
            TargetTfsVersionTextBox.IsEnabled = true;
            CB_GitCommitInfo.IsEnabled = true;
            PBStatus.Visibility = System.Windows.Visibility.Hidden;
            BTNCancel.Visibility = System.Windows.Visibility.Hidden;
            BTNReset.Visibility = System.Windows.Visibility.Visible;
            ChangeIsEnabledRadioButtons(true);
            textboxVersionControlFolderSpecificPath.IsEnabled = true;
        }

        /// <summary>
        /// The zip path is the current directory plus DiscoveryUtility.mainDirectory plus ".zip";
        /// for example, C:\Tool and "Run1" give C:\Tool\Run1.zip. The link shows the file in
        /// Explorer through HyperlinkRequestNavigate.
        /// </summary>
        private void DisplayResultWithZipFile()
        {
            LBLAnalysisResult.Foreground = System.Windows.Media.Brushes.Green;

            Uri mainFolderUri = new Uri(Environment.CurrentDirectory + "\\" + DiscoveryUtility.mainDirectory + ".zip");
            TBLink.Visibility = System.Windows.Visibility.Visible;
            link.NavigateUri = mainFolderUri;
            LBL_Link.Text = "Zip file(" + DiscoveryUtility.mainDirectory + ".zip) has been created  ";
            LBLPostLink.Text = " , you have to send this zip file to sales@telvira.com";
        }

        /// <summary>
        /// The log file is expected in the current directory; LBLPostLink is set here after the
        /// zip-only text, so this wording replaces it.
        /// </summary>
        private void DisplayResultWithLogLinks()
        {
            LBL_Log_Link.Text = "Analysis completed with some errors which has been logged in ";
            //Log Path
            Uri logFilePath = new Uri(Environment.CurrentDirectory + "\\DiscoveryUtilityLog.log");
            Loglink.Visibility = System.Windows.Visibility.Visible;
            loglink.NavigateUri = logFilePath;
            LBLPostLink.Text = ", please send Log file and created zip file to sales@telvira.com";

            //Main Folder Path
            Uri mainFolderUri = new Uri(Environment.CurrentDirectory + "\\" + DiscoveryUtility.mainDirectory + ".zip");
            TBLink.Visibility = System.Windows.Visibility.Visible;
            link.NavigateUri = mainFolderUri;
            LBL_Link.Text = "and Zip file(" + DiscoveryUtility.mainDirectory + ".zip) has been created  ";
        }

        private void BTNResetClick(object sender, RoutedEventArgs e)
        {
            // The values are cleared only on Yes; afterwards Start and Reset stay disabled until a
            // source pick enables them again.
            if (MessageBox.Show("This will reset the selected values for TFS/VSTS instance(s). Confirm?",
                    "Reset", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                ResetControls();
                BTNStart.IsEnabled = false;
                BTNReset.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns the window to its starting state: target state and labels cleared, scope back to
        /// both, analysis kind unchecked, and the collection, option and date controls hidden. The
        /// hide calls come after RB_Both is checked, so they decide the final visibility.
        /// </summary>
        private void ResetControls()
        {
            targetTeamProjectCollection = null;
            targetTeamProjectPicker = null;
            destinationProjectInfo = null;
            ListSourceProjects.Items.Clear();
            LBLSourceCollectionName.Text = "";
            LBLTargetCollectionName.Text = "";
            LBLAnalysisResult.Content = "";
            LBL_Link.Text = "";
            LBL_Log_Link.Text = "";
            LBLSelectSourceProjects.Content = "Selected Source Projects";

            textboxVersionControlFolderSpecificPath.Text = "";
            TBLink.Visibility = System.Windows.Visibility.Hidden;
            Loglink.Visibility = System.Windows.Visibility.Hidden;
            this.isWorkItem = true;
            this.isVersionControl = true;
            RB_Both.IsChecked = true;
            isAnalyzeForDataSize = false;
            isAnalyzeForConfigurationData = false;
            changeVisibilityFolderSpecificPath(Visibility.Hidden);

            // Also clears both host flags and years, so the Start check no longer asks for a
            // version.
            ResetTFSVersionTextBox();

            CB_GitCommitInfo.IsChecked = false;
            includeGitCommitInfo = false;
            StackPanelGitCommitCheckBox.Visibility = Visibility.Hidden;

            ChangeSourceCollectionVisibility(Visibility.Hidden);
            ChangeTargetCollectionVisibility(Visibility.Hidden);

            // Unchecking all three kind buttons means the user must pick one again, and that pick
            // shows the collection controls.
            RBForDataSize.IsChecked = false;
            RBForConfigurationData.IsChecked = false;
            RBForSizeAndConfigurationData.IsChecked = false;

            analysisOption.Visibility = Visibility.Hidden;

            ResetStartDate();
        }

        /// <summary>
        /// Switches the kind and scope buttons together, so neither can change during a run.
        /// </summary>
        private void ChangeIsEnabledRadioButtons(bool isEnabled)
        {
            RBForDataSize.IsEnabled = isEnabled;
            RBForConfigurationData.IsEnabled = isEnabled;
            RBForSizeAndConfigurationData.IsEnabled = isEnabled;

            RBWorkItem.IsEnabled = isEnabled;
            RBVersionControl.IsEnabled = isEnabled;
            RB_Both.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Hides both version panels and forgets the host classification along with the years.
        /// </summary>
        private void ResetTFSVersionTextBox()
        {
            SourceTFSVersionInfo.Visibility = Visibility.Hidden;
            TargetTFSVersionInfo.Visibility = Visibility.Hidden;
            SourceTfsVersionTextBox.Clear();
            TargetTfsVersionTextBox.Clear();
            isSourceTFS = false;
            isTargetTFS = false;
            sourceTfsVersionYear = null;
            targetTfsVersionYear = null;
        }

        /// <summary>
        /// Lets the user choose a file, then runs DiscoveryUtility.DecryptData on a separate thread
        /// and joins it, so the window waits until that call returns. The returned string decides
        /// the outcome: "already exist" means the archive was already extracted, an empty string
        /// means failure with a link to the decryption log, and anything else is treated as the
        /// output folder path. Exceptions here are logged and not rethrown.
        /// </summary>
        private void BTNDecryptClick(object sender, RoutedEventArgs e)
        {
            string directoryPath = "";
            try
            {

                //Open File Dialog
                OpenFileDialog openFileDialog = new OpenFileDialog();
                if (openFileDialog.ShowDialog() == true)
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Decryption Started");
                    LBLAnalysisResult.Content = "Started Decrypting.....";
                    LBLAnalysisResult.Foreground = Brushes.Green;

                    //Reset created download path
                    LBL_Link.Text = "";
                    LBL_Log_Link.Text = "";
                    LBLPostLink.Text = "";
                    TBLink.Visibility = System.Windows.Visibility.Hidden;
                    Loglink.Visibility = System.Windows.Visibility.Hidden;

                    // The message box is modal, so decryption starts only after the user dismisses
                    // it.
                    MessageBox.Show("Started unzipping and decrypting given data , Please wait...... ", "Decryption Started", MessageBoxButton.OK, MessageBoxImage.Information);
                    Thread t1 = new Thread(delegate ()
                    {
                        directoryPath = DiscoveryUtility.DecryptData(openFileDialog);
                    });
                    t1.Start();
                    t1.Join();
                    // directoryPath starts as an empty string, so if the thread leaves it
                    // unchanged, the failure branch runs.
                    if (!directoryPath.Equals("") && !directoryPath.Equals("already exist"))
                    {
                        LBLAnalysisResult.Content = "Decryption Done Successfully!!!";
                        LBLAnalysisResult.Foreground = Brushes.Green;
                        LBL_Link.Text = "Folder unzipped and decrypted ";
                        Uri mainFolderUri = new Uri(directoryPath);
                        TBLink.Visibility = System.Windows.Visibility.Visible;
                        link.NavigateUri = mainFolderUri;
                    }
                    else
                    {
                        if (directoryPath.Equals("already exist"))
                        {
                            LBLAnalysisResult.Content = "Zip file is already extracted";
                        }
                        else
                        {
                            LBLAnalysisResult.Content = "Decryption Failed!!";
                            LBLAnalysisResult.Foreground = Brushes.Red;
                            LBL_Link.Text = "Check decryption logs for more info ";
                            Uri decryptionLogFilePath = new Uri(DiscoveryUtility.decryptionLogFile);
                            TBLink.Visibility = System.Windows.Visibility.Visible;
                            link.NavigateUri = decryptionLogFilePath;
                        }
                    }
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Decryption Completed");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog(ELogLevel.DEBUG, "\n Exception while un-zipping and decrypting the files:" + ex.StackTrace + "\n Because of:" + ex.Message);
            }
        }

        /// <summary>
        /// Instead of navigating, opens Explorer with the linked file selected; LocalPath turns the
        /// file URI into a Windows path for the /select argument.
        /// </summary>
        private void HyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                string navigateUri = e.Uri.AbsoluteUri;
                string folderPath = navigateUri.Substring(0, navigateUri.LastIndexOf('/'));
                string fileName = e.Uri.LocalPath;

                var argument = string.Format("/e, /select, \"{0}\"", fileName);
                var processStartInfo = new ProcessStartInfo()
                {
                    FileName = "explorer",
                    Arguments = argument
                };
                // Start the process
                Process.Start(processStartInfo);
                // Marks the navigation as done so the Hyperlink does not try to navigate by
                // itself.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                if (!(ex is ThreadAbortException))
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Exception while performing HyperlinkRequestNavigate:" + ex.StackTrace + "\n Because of:" + ex.Message);
                    throw ex;
                }
            }
        }

        private void BTNCancelClick(object sender, RoutedEventArgs e)
        {

            Logger.WriteToLog(ELogLevel.DEBUG, DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Cancel button clicked");
            // Cancel is visible only while a run is active, as PreProcess and
            // PostProcessAfterResult set it.
            StopThreads();

        }
        /// <summary>
        /// Data-size analysis does not use a target, so all target state is cleared and its
        /// controls are hidden; the folder path and commit option appear only when version control
        /// is in scope.
        /// </summary>
        private void RBForDataSizeSelect(object sender, RoutedEventArgs e)
        {
            BTNReset.IsEnabled = true;
            ResetTargetControls();
            analysisOption.Visibility = Visibility.Visible;
            StartDate.Visibility = Visibility.Visible;

            ChangeTargetCollectionVisibility(Visibility.Hidden);
            ChangeSourceCollectionVisibility(Visibility.Visible);

            if (isVersionControl)
            {
                changeVisibilityFolderSpecificPath(Visibility.Visible);
                StackPanelGitCommitCheckBox.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Configuration analysis hides the options, the start date, the commit option and the
        /// folder path, and shows both collection pickers. It clears the commit flag but keeps any
        /// chosen target.
        /// </summary>
        private void RBForConfigurationDataSelect(object sender, RoutedEventArgs e)
        {
            BTNReset.IsEnabled = true;
            analysisOption.Visibility = Visibility.Hidden;
            StartDate.Visibility = Visibility.Hidden;
            CB_GitCommitInfo.IsChecked = false;
            includeGitCommitInfo = false;
            StackPanelGitCommitCheckBox.Visibility = Visibility.Hidden;
            changeVisibilityFolderSpecificPath(Visibility.Hidden);

            ChangeSourceCollectionVisibility(Visibility.Visible);
            ChangeTargetCollectionVisibility(Visibility.Visible);
        }

        /// <summary>
        /// Shows both collections plus the options and the start date; version-control inputs
        /// appear only when that scope is active.
        /// </summary>
        private void RBForSizeAndConfigurationDataSelect(object sender, RoutedEventArgs e)
        {
            BTNReset.IsEnabled = true;
            analysisOption.Visibility = Visibility.Visible;
            StartDate.Visibility = Visibility.Visible;

            ChangeSourceCollectionVisibility(Visibility.Visible);
            ChangeTargetCollectionVisibility(Visibility.Visible);
            if (isVersionControl)
            {
                changeVisibilityFolderSpecificPath(Visibility.Visible);
                StackPanelGitCommitCheckBox.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Groups the source picker button, labels and project list so they appear and disappear
        /// together.
        /// </summary>
        private void ChangeSourceCollectionVisibility(Visibility visibility)
        {
            BTNSourceProject.Visibility = visibility;
            LBLSourceCollectionName.Visibility = visibility;
            LBLSelectSourceProjects.Visibility = visibility;
            ListSourceProjects.Visibility = visibility;
        }

        /// <summary>
        /// Groups the target picker button, its tooltip and its label.
        /// </summary>
        private void ChangeTargetCollectionVisibility(Visibility visibility)
        {
            BTNTargetProject.Visibility = visibility;
            tooltipTarget.Visibility = visibility;
            LBLTargetCollectionName.Visibility = visibility;
        }

        /// <summary>
        /// Clears only the target side, including its host flag and year, so the version check at
        /// Start ignores a target that is no longer used.
        /// </summary>
        private void ResetTargetControls()
        {
            targetTeamProjectCollection = null;
            targetTeamProjectPicker = null;
            destinationProjectInfo = null;
            LBLTargetCollectionName.Text = "";

            isTargetTFS = false;
            targetTfsVersionYear = null;
            TargetTfsVersionTextBox.Clear();
            TargetTFSVersionInfo.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// analysisWorker is created only by Start. Cancel is visible only between PreProcess and
        /// PostProcessAfterResult, so the worker exists whenever this is called from the button.
        /// </summary>
        public void StopThreads()
        {
            Logger.WriteToLog(ELogLevel.DEBUG, DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Abort threads work started");
            // CancelAsync only sets CancellationPending; the DoWork shown does not read it, so the
            // run itself ends through the DiscoveryUtility token source cancelled below.
            analysisWorker.CancelAsync();
            // Set so that the completion handler reports "Cancelled" unless errors were recorded,
            // since errors take precedence.
            isAborted = true;
            DiscoveryUtility.cancellationTokenSource.Cancel();
            Logger.WriteToLog(ELogLevel.DEBUG, DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Abort threads work started completed");
        }
        /// <summary>
        /// A public way for other code to log a trace message and then cancel the active run
        /// through StopThreads.
        /// </summary>
        public void StopExecution(string ex)
        {
            Logger.WriteToLog(ELogLevel.DEBUG, "\n Trace:" + ex);
            StopThreads();
        }
    }
}
