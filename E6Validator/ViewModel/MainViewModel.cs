/*
 * Runs the batch validation off the UI thread and exposes a waiting flag for the view. The
 * validate command starts a BackgroundWorker whose work walks the centers, fetches each center's
 * infant records and re-saves them through the record interface, which validates them. Completion
 * clears the flag. A center with a single record is re-saved only when none of that year's minimum
 * data fields appear among its keys.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using elrirelViewModelHelper;
using System.Windows.Input;
using BusinessRulesLibrary;
using E6Validator.Model;

namespace E6Validator.ViewModel
{
    public class MainViewModel : ObservableObject
    {
        private bool _isWaiting;

        /// <summary>
        /// Raises change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool IsWaiting
        {
            get { return _isWaiting; }
            set
            {
                _isWaiting = value;
                NotifyPropertyChanged("IsWaiting");
            }
        }

        public ICommand RunValidateCommand
        {
            // A new command object is created on each read, each wrapping the same handler.
            get { return new DelegateCommand(HandleValidateButton); }
        }
        public void HandleValidateButton()
        {
            // Raised before the work starts and cleared only in the completion handler, so it
            // stays true for the whole run.
            IsWaiting = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += RunHandler;
            bw.RunWorkerCompleted += HandlerCompleted;
            bw.RunWorkerAsync();
        }
        public void HandlerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IsWaiting = false;

        }

        public void RunHandler(object sender, DoWorkEventArgs args)
        {
            ValidateAllInfants();
        }

        private void ValidateAllInfants()
        {
            try
            {
                // Any exception stops the walk through the remaining centers and is shown once in
                // a message box.
                var centers = Centers.CollectCenters();

                foreach (var center in centers)
                {
                    // A center with zero records matches neither branch and is left untouched.
                    var records = ValidatorInfantRecordInterface.FetchAllInfantRecords(center.CenterId);
                    //if there is only one record build a list of the minimum data field definitions for the year of the record
                    if (records.Count == 1)
                    {
                        // The year used for field definitions comes from the record's CURRENTYEAR
                        // value, not from its birth year.
                        int year = Convert.ToInt32(records[0].RecordData["CURRENTYEAR"].Value);
                        var fieldList = RulesController.FieldDefinitions[year].Values.Cast<BusinessFieldDefinition>().Where(fielddef => fielddef.MinimumDataField);
                        // Becomes true as soon as any minimum data field name is a key in the
                        // record. If the year marks two fields as minimum and the record has
                        // neither key, it stays false.
                        bool valsExist = fieldList.Aggregate(false, (current, bfd) => current || records[0].RecordData.Any(f => f.Key == bfd.FieldName));
                        //if none of those fields hold data, save the record to validate it and set the error flags for each field
                        if (!valsExist)
                        {
                            ValidatorInfantRecordInterface.SaveInfantRecords(records, batchValidate: true);
                        }
                    }
                    //if there is more than one record re validate all of them
                    else if (records.Count > 1) ValidatorInfantRecordInterface.SaveInfantRecords(records, batchValidate: true);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Validator Failed for the following reason(s): " + Environment.NewLine + Environment.NewLine +
                            e.Message + "For further information regarding this error, please have your IT team review the eNICQ6 error log. " +
                            "If you still need assistance, please contact Harbor Clinical Alliance at 555-0100 or email support@harborclinical.example", "Validator Error");

            }
        }

      
    }
}
