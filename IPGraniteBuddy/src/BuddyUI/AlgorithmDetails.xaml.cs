/*
 * Lists built-in algorithms, together with the custom algorithms gathered from every certificate's
 * algorithm store, in a window bound to a private view model. The view model fills both
 * collections when it is created. refreshAlgorithmList reloads them, reselects a given custom
 * algorithm by reference and scrolls the list view to it.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BuddyData;
using BuddyData.PKI;
using BuddyData.Algorithms;

namespace BuddyUI {

  // ==============================================================================================================
  //                                                     AlgorithmDetails
  // ==============================================================================================================
  public partial class AlgorithmDetails : Window 
  {
    // ============================================================================================
    //                                            definition
    // ============================================================================================

    // ------------------------------------- view model -------------------------------------

    private sealed class ViewModel : BuddyViewModel
    {
      /// <summary>
      /// Built-in algorithms go into an ObservableCollection, while custom ones go into a HashSet,
      /// so a custom algorithm returned by several certificates is kept once, according to
      /// Algorithm's equality.
      /// </summary>
      public ObservableCollection<Algorithm> BuiltInAlgorithms { get; set; } = new ObservableCollection<Algorithm>();
      public HashSet<Algorithm> CustomAlgorithms { get; set; } = new HashSet<Algorithm>();

      private Algorithm selected_custom_algorithm = null;
      public Algorithm SelectedCustomAlgorithm { get => selected_custom_algorithm; set => setProperty(ref selected_custom_algorithm, value); }

      public ViewModel() 
      {
        // Loading in the constructor means both collections are already filled when the window
        // sets this instance as its DataContext.
        LoadAlgorithmCollection();
      } // ViewModel

      public void LoadAlgorithmCollection()
      {
        // Selection is cleared first, so it never refers to an algorithm that the reload is about
        // to drop from CustomAlgorithms.
        SelectedCustomAlgorithm = null;
        BuiltInAlgorithms.Clear();
        foreach (Algorithm algorithm in BuiltInAlgorithmCollection.Instance)
          BuiltInAlgorithms.Add(algorithm);

        CustomAlgorithms.Clear();
        // Each certificate in CertificateCollection contributes the algorithms from its own store,
        // and the HashSet drops repeats.
        foreach (BuddyCertificate certificate in CertificateCollection.Instance)
        {
          AlgorithmCollection custom_algorithm_collection = certificate.getAlgorithmStore();
          foreach (Algorithm algorithm in custom_algorithm_collection)
            CustomAlgorithms.Add(algorithm);
        }
      } // LoadAlgorithmCollection

    } // ViewModel

    // ============================================================================================
    //                                           constructor
    // ============================================================================================

    // ------------------------------------- data reference -------------------------------------
    private readonly ViewModel view_model = new ViewModel();

    public AlgorithmDetails()
    {
      InitializeComponent();
      DataContext = view_model;

      // A HashSet has no defined order, so the custom list view sorts its items by DisplayName,
      // ascending, to keep a stable display.
      lvCustomAlgorithms.Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
    } // AlgorithmDetails

    // =================================================================================
    // refresh algorithm list
    // =================================================================================

    private void refreshAlgorithmList(Algorithm select)
    {
      // Reloading clears SelectedCustomAlgorithm, so the selection has to be restored afterwards.
      view_model.LoadAlgorithmCollection();

      if (select != null)
      {
        foreach (Algorithm algorithm in view_model.CustomAlgorithms)
        {
          // Matched by reference identity, not Equals, so select must be the very object held in
          // the reloaded set; an equal copy is not selected.
          if (Object.ReferenceEquals(algorithm, select))
          {
            view_model.SelectedCustomAlgorithm = algorithm;
            break;
          }
        }
        // Runs even when no match was found, so the view is asked to scroll to select either way.
        lvCustomAlgorithms.ScrollIntoView(select);
      }
    } // refreshAlgorithmList

  } // class AlgorithmDetails

} // namespace
