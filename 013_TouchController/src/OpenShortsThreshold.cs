  /*
   * Holds one set of open/shorts test limits that round-trips through XML and raises change
   * notifications for bindings; OpenShortsThresholds keeps two instances, Drive and Sense, and
   * relays their changes. Numeric limits are XML attributes, rounded to two decimals on every set.
   * The gold panel, uniformity and tolerance matrices and the two button lists are stored in XML
   * as comma-separated text. Setting that text parses it into int rows or TestPixel objects.
   * Reading it back rebuilds the text from each pixel's current Threshold, and edits to any single
   * pixel are reported as a change of the whole collection property.
   */
  using System;
  using System.ComponentModel;
  using System.Xml.Serialization;
  using Shared;
  using System.Collections.Generic;

  namespace TouchController
  {
    /// <summary>
    /// OnPropertyChanged is inherited from Model; every setter below calls it after storing its
    /// value.
    /// </summary>
    public class OpenShortsThreshold:Model
    {
      /// <summary>
      /// Raw gold panel text exactly as last assigned; GoodPanelText returns this string as is,
      /// unlike the other text properties, which rebuild their text from pixel values.
      /// </summary>
      private string _goldPanelText = null;
      /// <summary>
      /// These initial values are what a new instance reports, and XmlSerializer keeps them for any
      /// attribute absent from the XML, since it only sets members it finds.
      /// </summary>
      private double _maxAvg = 5000;
      private double _minAvg = -5000;
      private double _maxUMin = 0;
      private double _minUMin = -0.35;
      private double _maxUMax = 0.35;
      private double _minUMax = 0;
      private double _tolerance = 0.04;
      /// <summary>
      /// Warning limits start at 0, and both warning switches start off until XML or the UI sets
      /// them.
      /// </summary>
      private double _maxAvgWarning = 0;
      private double _minAvgWarning = 0;
      private double _maxUMinWarning = 0;
      private double _minUMinWarning = 0;
      private double _maxUMaxWarning = 0;
      private double _minUMaxWarning = 0;
      private double _maxAvgWarningButton = 0;
      private double _minAvgWarningButton = 0;
      private double _maxAvgButton = 5000;
      private double _minAvgButton = -5000;
      private double _toleranceWarning = 3;
      private bool _enableWarning = false;
      private bool _enableWarningButton = false;
      /// <summary>
      /// Starts as an empty list, so GoodPanel is non-null even when no GoldPanel element is read.
      /// </summary>
      private List<List<int>> _goodPanel = new List<List<int>>();
      private string _uniformityMatrixText = null;
      private string _toleranceMatrixText = null;
      private string _buttonGoldenValuesText = null;
      private string _buttonToleranceText = null;

      /// <summary>
      /// Initializes a new instance of the OpenShortsThreshold class.
      /// </summary>
      public OpenShortsThreshold()
      {
        // Creating the collections here gives the text getters and bindings non-null lists before
        // any matrix text is assigned; XmlSerializer runs this constructor first, so absent
        // elements leave these empty lists.
        UniformityMatrix = new List<List<TestPixel>>();
        ToleranceMatrix = new List<List<TestPixel>>();
        ButtonTolerance = new List<TestPixel>();
        ButtonGoldenValues = new List<TestPixel>();
      }

      [XmlAttribute]
      public double MaxAvg
      {
        get
        {
          return( _maxAvg );
        }
        set
        {
          // Math.Round with two digits uses round-half-to-even by default: 1.236 is stored as 1.24
          // and 0.125 as 0.12, so the getter can return a value different from the one set; the
          // notification fires on every set, even when the value is unchanged.
          _maxAvg = Math.Round( value, 2 );
          OnPropertyChanged( "MaxAvg" );
        }
      }

      [XmlAttribute]
      public double MinAvg
      {
        get
        {
          return( _minAvg );
        }
        set
        {
          _minAvg = Math.Round( value, 2 );
          OnPropertyChanged( "MinAvg" );
        }
      }

      [XmlAttribute]
      public double MaxAvgButton
      {
        get
        {
          return( _maxAvgButton );
        }
        set
        {
          _maxAvgButton = Math.Round( value, 2 );
          OnPropertyChanged( "MaxAvgButton" );
        }
      }

      [XmlAttribute]
      public double MinAvgButton
      {
        get
        {
          return( _minAvgButton );
        }
        set
        {
          _minAvgButton = Math.Round( value, 2 );
          OnPropertyChanged( "MinAvgButton" );
        }
      }

      [XmlAttribute]
      public double MaxUMin
      {
        get
        {
          return( _maxUMin );
        }
        set
        {
          _maxUMin = Math.Round( value, 2 );
          OnPropertyChanged( "MaxUMin" );
        }
      }

      [XmlAttribute]
      public double MinUMin
      {
        get
        {
          return( _minUMin );
        }
        set
        {
          _minUMin = Math.Round( value, 2 );
          OnPropertyChanged( "MinUMin" );
        }
      }

      [XmlAttribute]
      public double MaxUMax
      {
        get
        {
          return( _maxUMax );
        }
        set
        {
          _maxUMax = Math.Round( value, 2 );
          OnPropertyChanged( "MaxUMax" );
        }
      }

      [XmlAttribute]
      public double MinUMax
      {
        get
        {
          return( _minUMax );
        }
        set
        {
          _minUMax = Math.Round( value, 2 );
          OnPropertyChanged( "MinUMax" );
        }
      }

      [XmlAttribute]
      public double MaxAvgWarning
      {
        get
        {
          return( _maxAvgWarning );
        }
        set
        {
          _maxAvgWarning = Math.Round( value, 2 );
          OnPropertyChanged( "MaxAvgWarning" );
        }
      }

      [XmlAttribute]
      public double MinAvgWarning
      {
        get
        {
          return( _minAvgWarning );
        }
        set
        {
          _minAvgWarning = Math.Round( value, 2 );
          OnPropertyChanged( "MinAvgWarning" );
        }
      }

      [XmlAttribute]
      public double MaxAvgWarningButton
      {
        get
        {
          return( _maxAvgWarningButton );
        }
        set
        {
          _maxAvgWarningButton = Math.Round( value, 2 );
          OnPropertyChanged( "MaxAvgWarningButton" );
        }
      }

      [XmlAttribute]
      public double MinAvgWarningButton
      {
        get
        {
          return( _minAvgWarningButton );
        }
        set
        {
          _minAvgWarningButton = Math.Round( value, 2 );
          OnPropertyChanged( "MinAvgWarningButton" );
        }
      }

      [XmlAttribute]
      public double MaxUMinWarning
      {
        get
        {
          return( _maxUMinWarning );
        }
        set
        {
          _maxUMinWarning = Math.Round( value, 2 );
          OnPropertyChanged( "MaxUMinWarning" );
        }
      }

      [XmlAttribute]
      public double MinUMinWarning
      {
        get
        {
          return( _minUMinWarning );
        }
        set
        {
          _minUMinWarning = Math.Round( value, 2 );
          OnPropertyChanged( "MinUMinWarning" );
        }
      }

      [XmlAttribute]
      public double MaxUMaxWarning
      {
        get
        {
          return( _maxUMaxWarning );
        }
        set
        {
          _maxUMaxWarning = Math.Round( value, 2 );
          OnPropertyChanged( "MaxUMaxWarning" );
        }
      }

      [XmlAttribute]
      public double MinUMaxWarning
      {
        get
        {
          return( _minUMaxWarning );
        }
        set
        {
          _minUMaxWarning = Math.Round( value, 2 );
          OnPropertyChanged( "MinUMaxWarning" );
        }
      }

      [XmlAttribute]
      public bool EnableWarning
      {
        get
        {
          return( _enableWarning );
        }
        set
        {
          // Flags are stored unchanged, with no rounding.
          _enableWarning = value;
          OnPropertyChanged( "EnableWarning" );
        }
      }

      [XmlAttribute]
      public bool EnableWarningButton
      {
        get
        {
          return( _enableWarningButton );
        }
        set
        {
          _enableWarningButton = value;
          OnPropertyChanged( "EnableWarningButton" );
        }
      }

      [XmlAttribute]
      public double Tolerance
      {
        get
        {
          return( _tolerance );
        }
        set
        {
          _tolerance = Math.Round( value, 2 );
          OnPropertyChanged( "Tolerance" );
        }
      }

      [XmlAttribute]
      public double ToleranceWarning
      {
        get
        {
          return( _toleranceWarning );
        }
        set
        {
          _toleranceWarning = Math.Round( value, 2 );
          OnPropertyChanged( "ToleranceWarning" );
        }
      }

      /// <summary>
      /// Gets or Sets _goodPanel.
      /// </summary>
      [XmlElement( "GoldPanel" )]
      public string GoodPanelText
      {
        get
        {
          return( _goldPanelText );
        }
        set
        {
          _goldPanelText = value;
          // The text is stored before parsing, so the getter reports the new text whatever the
          // parse result.
          List<List<int>> goodPanel = XMatrix.GetIntMatrix( value, ',' );
          // On a null parse result GoodPanel keeps its previous matrix, and no change notification
          // is raised.
          if( goodPanel == null )
            return;
          GoodPanel = goodPanel;
        }
      }

      /// <summary>
      /// Gets or Sets _goodPanel.
      /// </summary>
      [XmlIgnore]
      public List<List<int>> GoodPanel
      {
        get
        {
          return( _goodPanel );
        }
        set
        {
          _goodPanel = value;
        }
      }

      /// <summary>
      /// Gets or Sets data for _uniformityMatrix.
      /// </summary>
      [XmlIgnore]
      public List<List<TestPixel>> UniformityMatrix
      {
        get;
        set;
      }

      /// <summary>
      /// Gets or Sets _uniformityMatrixText.
      /// </summary>
      [XmlElement( "UniformityMatrix" )]
      public string UniformityMatrixText
      {
        get
        {
          // Rebuilds the text from each pixel's current Threshold, right-aligned in 8 characters
          // with two decimals: 0.04 becomes "    0.04" and -0.35 becomes "   -0.35".
          return( XMatrix.GetText<double>( XMatrix.GetThresholdMatrix( UniformityMatrix ), "{0,8:0.00}", ',', true ) );
        }
        set
        {
          try
          {
            // Parsing sits inside the try, so a parse failure is caught and logged below like any
            // other error in building the matrix.
            List<List<double>> uniformityMatrix = XMatrix.GetDoubleMatrix( value, ',' );
            List<List<TestPixel>> uniformityMatrixList = new List<List<TestPixel>>();
            for( int rowindex = 0; rowindex < uniformityMatrix.Count; rowindex++ )
            {
              List<TestPixel> pixels = new List<TestPixel>();
              // Every row uses the column count of row 0, so a row longer than the first is cut to
              // that width and a shorter one throws; with rows of 3 and 2 values, index 2 on the
              // second row throws and the whole assignment is abandoned.
              for( int columnindex = 0; columnindex < uniformityMatrix[0].Count; columnindex++ )
              {
                TestPixel pixel = new TestPixel();
                // Threshold is assigned before the handler is attached, so filling in the value
                // raises no UniformityMatrix notification.
                pixel.Threshold = uniformityMatrix[rowindex][columnindex];
                pixel.PropertyChanged += UniformityMatrix_PropertyChanged;
                // NaN cells are marked with Hightlight 4; the tolerance matrix and the button
                // lists do no such marking.
                if( double.IsNaN( pixel.Threshold ) )
                  pixel.Hightlight = 4;
                pixels.Add( pixel );
              }
              uniformityMatrixList.Add( pixels );
            }
            // The stored text and the matrix are replaced only after every row has been built, so
            // an exception earlier leaves the previous matrix in place; both property names are
            // then raised so bindings to either refresh.
            _uniformityMatrixText = value;
            UniformityMatrix = uniformityMatrixList;
            OnPropertyChanged( "UniformityMatrixText" );
            OnPropertyChanged( "UniformityMatrix" );
          }
          catch( Exception ex )
          {
            // The error is logged and not rethrown, so a bad element does not stop the rest of an
            // XML load.
            Logger.AddError( "Failed to set Uniformity Matrix: {0}", ex.Message );
          }
        }
      }

      /// <summary>
      /// Any property change on any pixel is reported as a change of the whole UniformityMatrix;
      /// the sender and property name are not used.
      /// </summary>
      void UniformityMatrix_PropertyChanged( object sender, PropertyChangedEventArgs e )
      {
        OnPropertyChanged( "UniformityMatrix" );
      }

      /// <summary>
      /// Gets or Sets data for _toleranceMatrix.
      /// </summary>
      [XmlIgnore]
      public List<List<TestPixel>> ToleranceMatrix
      {
        get;
        set;
      }

      /// <summary>
      /// Gets or Sets _toleranceMatrixText.
      /// </summary>
      [XmlElement( "ToleranceMatrix" )]
      public string ToleranceMatrixText
      {
        get
        {
          // Same text layout as the uniformity matrix, built from each tolerance pixel's current
          // Threshold.
          return( XMatrix.GetText<double>( XMatrix.GetThresholdMatrix( ToleranceMatrix ), "{0,8:0.00}", ',', true ) );
        }
        set
        {
          try
          {
            // Parsed the same way as the uniformity matrix, but NaN values get no highlight.
            List<List<double>> toleranceMatrix = XMatrix.GetDoubleMatrix( value, ',' );
            List<List<TestPixel>> toleranceMatrixList = new List<List<TestPixel>>();
            for( int rowindex = 0; rowindex < toleranceMatrix.Count; rowindex++ )
            {
              List<TestPixel> pixels = new List<TestPixel>();
              // Row width comes from row 0 here as well: longer rows are cut short and shorter
              // rows throw into the catch below.
              for( int columnindex = 0; columnindex < toleranceMatrix[0].Count; columnindex++ )
              {
                TestPixel pixel = new TestPixel();
                // Threshold is set before subscribing, so building the matrix raises no
                // ToleranceMatrix notification.
                pixel.Threshold = toleranceMatrix[rowindex][columnindex];
                pixel.PropertyChanged += ToleranceMatrix_PropertyChanged;
                pixels.Add( pixel );
              }
              toleranceMatrixList.Add( pixels );
            }
            // Replaced only after the whole matrix has been built, then both names are notified.
            _toleranceMatrixText = value;
            ToleranceMatrix = toleranceMatrixList;
            OnPropertyChanged( "ToleranceMatrixText" );
            OnPropertyChanged( "ToleranceMatrix" );
          }
          catch( Exception ex )
          {
            Logger.AddError( "Failed to set Tolerance Matrix: {0}", ex.Message );
          }
        }
      }
      /// <summary>
      /// Relays any tolerance pixel change as a change of the whole ToleranceMatrix.
      /// </summary>
      void ToleranceMatrix_PropertyChanged( object sender, PropertyChangedEventArgs e )
      {
        OnPropertyChanged( "ToleranceMatrix" );
      }

      /// <summary>
      /// Gets or Sets data for _buttonTolerance.
      /// </summary>
      [XmlIgnore]
      public List<TestPixel> ButtonTolerance
      {
        get;
        set;
      }

      /// <summary>
      /// Gets or Sets _buttonToleranceText.
      /// </summary>
      [XmlElement( "ButtonTolerance" )]
      public string ButtonToleranceText
      {
        get
        {
          // The button lists are one-dimensional, so XList formats a single comma-separated row
          // with the same 8-wide, two-decimal layout.
          return( XList.GetText<double>( XList.GetThresholdList( ButtonTolerance ), "{0,8:0.00}", ',' ) );
        }
        set
        {
          try
          {
            // Parses one flat list; every parsed value becomes a pixel, so no row-width rule
            // applies.
            List<double> buttonTolerance = XList.PopulateArray( value, ',' );
            List<TestPixel> buttonToleranceList = new List<TestPixel>();
            for( int index = 0; index < buttonTolerance.Count; index++ )
            {
              TestPixel pixel = new TestPixel();
              // The value is set before the handler is attached, so loading raises no per-pixel
              // notification.
              pixel.Threshold = buttonTolerance[index];
              pixel.PropertyChanged += ButtonTolerance_PropertyChanged;
              buttonToleranceList.Add( pixel );
            }
            // The previous list survives any exception, because it is replaced only here, after
            // the loop.
            _buttonToleranceText = value;
            ButtonTolerance = buttonToleranceList;
            OnPropertyChanged( "ButtonToleranceText" );
            OnPropertyChanged( "ButtonTolerance" );
          }
          catch( Exception ex )
          {
            // Logged and swallowed, leaving ButtonTolerance and its text as they were.
            Logger.AddError( "Failed to set ButtonToleranceText: {0}", ex.Message );
          }
        }
      }
      /// <summary>
      /// Any change to a button tolerance pixel is reported as a change of the whole list.
      /// </summary>
      void ButtonTolerance_PropertyChanged( object sender, PropertyChangedEventArgs e )
      {
        OnPropertyChanged( "ButtonTolerance" );
      }

      /// <summary>
      /// Gets or Sets data for _buttonGoldenValues.
      /// </summary>
      [XmlIgnore]
      public List<TestPixel> ButtonGoldenValues
      {
        get;
        set;
      }

      /// <summary>
      /// Gets or Sets _buttonGoldenValuesText.
      /// </summary>
      [XmlElement( "ButtonGoldenValues" )]
      public string ButtonGoldenValuesText
      {
        get
        {
          // Rebuilt from the golden value pixels' current Thresholds in the same 8-wide,
          // two-decimal layout.
          return( XList.GetText<double>( XList.GetThresholdList( ButtonGoldenValues ), "{0,8:0.00}", ',' ) );
        }
        set
        {
          try
          {
            // Parsed like ButtonToleranceText into a flat list, one pixel per value.
            List<double> buttonGoldenValues = XList.PopulateArray( value, ',' );
            List<TestPixel> buttonGoldenValueList = new List<TestPixel>();
            for( int index = 0; index < buttonGoldenValues.Count; index++ )
            {
              TestPixel pixel = new TestPixel();
              pixel.Threshold = buttonGoldenValues[index];
              pixel.PropertyChanged += ButtonGoldenValues_PropertyChanged;
              buttonGoldenValueList.Add( pixel );
            }
            // Replaced only after every pixel exists, then both names are notified for bindings.
            _buttonGoldenValuesText = value;
            ButtonGoldenValues = buttonGoldenValueList;
            OnPropertyChanged( "ButtonGoldenValuesText" );
            OnPropertyChanged( "ButtonGoldenValues" );
          }
          catch( Exception ex )
          {
            // Errors are logged without rethrowing, so the previous golden values remain.
            Logger.AddError( "Failed to set ButtonGoldenValuesText: {0}", ex.Message );
          }
        }
      }
      /// <summary>
      /// Relays any golden value pixel change as a change of the whole ButtonGoldenValues list.
      /// </summary>
      void ButtonGoldenValues_PropertyChanged( object sender, PropertyChangedEventArgs e )
      {
        OnPropertyChanged( "ButtonGoldenValues" );
      }
    }
  }
