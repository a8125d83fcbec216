  using System.ComponentModel;
  using System.Xml.Serialization;
  using Shared;

  namespace TouchController
  {
    /// <summary>
    /// Class OpenShortsThresholds.
    /// </summary>
    public class OpenShortsThresholds:Model
    {
      /// <summary>
      /// Drive and sense lines each carry an independent set of limits.
      /// </summary>
      private OpenShortsThreshold _drive = null;
      private OpenShortsThreshold _sense = null;

      /// <summary>
      /// Initializes a new instance of the OpenShortsThresholds class.
      /// </summary>
      public OpenShortsThresholds()
      {
        Drive = new OpenShortsThreshold();
        Sense = new OpenShortsThreshold();
      }

      /// <summary>
      /// Gets or Sets data for _drive.
      /// </summary>
      public OpenShortsThreshold Drive
      {
        get
        {
          return( _drive );
        }
        set
        {
          // Assigning the same instance again is ignored, so its handler is not attached twice.
          if( _drive != value )
          {
            _drive = value;
            // A null assignment throws here. The replaced instance is not unsubscribed, so its
            // later changes still raise Drive.
            _drive.PropertyChanged += DriveThresholdPropertyChanged;
            OnPropertyChanged( "Drive" );
          }
        }
      }

      /// <summary>
      /// Gets or Sets data for _sense.
      /// </summary>
      public OpenShortsThreshold Sense
      {
        get
        {
          return( _sense );
        }
        set
        {
          if( _sense != value )
          {
            _sense = value;
            // Same rules as Drive: null throws, and the old instance keeps its handler.
            _sense.PropertyChanged += SenseThresholdPropertyChanged;
            OnPropertyChanged( "Sense" );
          }
        }
      }

      /// <summary>
      /// Handles the PropertyChanged event of the DriveThresholdPropertyChanged control.
      /// </summary>
      /// <param name="sender">The source of the event.</param>
      /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
      void DriveThresholdPropertyChanged( object sender, PropertyChangedEventArgs e )
      {
        // Any change inside the drive limits is reported upward as a change of Drive as a whole.
        OnPropertyChanged( "Drive" );
      }

      /// <summary>
      /// Handles the PropertyChanged event of the SenseThresholdPropertyChanged control.
      /// </summary>
      /// <param name="sender">The source of the event.</param>
      /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
      void SenseThresholdPropertyChanged( object sender, PropertyChangedEventArgs e )
      {
        OnPropertyChanged( "Sense" );
      }
    }
  }
