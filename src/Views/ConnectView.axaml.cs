using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Cyvevio.DirScan.Controls;
using Cyvevio.DirScan.Models;

namespace Cyvevio.DirScan.Views;

public partial class ConnectView : UserControl
{
    public ConnectView()
    {
        BuildLayout();
    }

    /// <summary>후보 한 줄: 데이터베이스 이름과 서버.</summary>
    private Control BuildCandidateItem(DiscoveryCandidate candidate) => BuildConnectionHeader();

    private void BuildLayout()
    {
        // Children are stacked top to bottom in the order they are added below. Visibility
        // bindings decide which of them show for the current state.
        var page = new StackPanel { Spacing = 24 };
        // Setting Content first is fine: children added afterward still appear because the panel
        // is already the content.
        Content = page;

        // Only visible while IsLoading is true, during the check of the saved connection.
        page.Children.Add(new TextBlock
        {
            Classes = { "body" },
            Text = "저장된 연결을 확인하고 있습니다…",
            [!Visual.IsVisibleProperty] = new Binding("IsLoading")
        });

        page.Children.Add(BuildErpChoice());
        page.Children.Add(BuildSelectedHeader());

        // Error callout, shown whenever HasError is true, independent of which ERP section is
        // visible.
        page.Children.Add(new Border
        {
            Classes = { "callout", "err" },
            [!Visual.IsVisibleProperty] = new Binding("HasError"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8,
                Children =
                {
                    Icon("IconCircleAlert"),
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("ErrorMessage")
                    }
                }
            }
        });

        // This card has no inputs. The Dionysos path shows only status text from
        // DionysosStatusText.
        page.Children.Add(new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("IsDionysosSelected"),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new Border
                    {
                        Classes = { "badge", "warn" },
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = new TextBlock { Text = "선택됨 · 디오니소스ERP 로그인 시 수집" }
                    },
                    new TextBlock { Classes = { "h2" }, Text = "디오니소스ERP 로그인 세션으로 자동 수집합니다" },
                    new TextBlock
                    {
                        Classes = { "body" },
                        Text = "디오니소스ERP에 로그인돼 있을 때, 에이전트가 그 세션으로 데이터를 받아옵니다. 비밀번호 입력·저장은 없습니다."
                    },
                    new TextBlock
                    {
                        Classes = { "body" },
                        [!TextBlock.TextProperty] = new Binding("DionysosStatusText")
                    },
                    new TextBlock
                    {
                        Classes = { "caption" },
                        Text = "최초 1회 현장 확인(요청 포맷 점검) 후 정식 활성화됩니다. 로그인·비밀번호 저장은 하지 않습니다."
                    }
                }
            }
        });

        // The saved connection card and the search section follow the Dionysos card. Each has its
        // own visibility binding, so their order here is their order on screen when several are
        // visible.
        page.Children.Add(BuildSavedConnection());
        page.Children.Add(BuildDiscovery());

        var result = new Border
        {
            Classes = { "callout" },
            [!Visual.IsVisibleProperty] = new Binding("HasResult"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8,
                Children =
                {
                    Icon("IconCircleCheck"),
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ResultTitle"),
                                FontWeight = FontWeight.SemiBold
                            },
                            new TextBlock { [!TextBlock.TextProperty] = new Binding("ResultMessage") }
                        }
                    }
                }
            }
        };
        // Both classes come from the same source, IsResultSuccess, one plain and one negated with
        // "!". So exactly one of "ok" and "warn" is applied while the binding has a value.
        // Removing either line leaves the result callout with only the neutral "callout" style in
        // that state.
        result.BindClass("ok", new Binding("IsResultSuccess"), null!);
        result.BindClass("warn", new Binding("!IsResultSuccess"), null!);
        page.Children.Add(result);

        // Progress text for a connection check, tied to IsChecking rather than IsLoading.
        page.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Text = "연결 정보를 확인하고 있습니다…",
            [!Visual.IsVisibleProperty] = new Binding("IsChecking")
        });
    }

    /// <summary>
    /// Builds the first step, shown only while IsChoosingErp is true. It holds the header with step
    /// chips, the lock notice, the two ERP cards, help links and a closing note.
    /// </summary>
    private Control BuildErpChoice()
    {
        var chooser = new StackPanel
        {
            Spacing = 24,
            [!Visual.IsVisibleProperty] = new Binding("IsChoosingErp")
        };

        // The chevron is shrunk to 14 by 14 so it sits between the step chips at text size rather
        // than at the default icon size.
        var chevron = Icon("IconChevronRight");
        chevron.Width = 14;
        chevron.Height = 14;
        // The color comes from a resource lookup. If CyvevioFaint is not found, null is set and
        // the icon keeps no explicit foreground.
        chevron.SetValue(LucideIcon.ForegroundProperty, Resource("CyvevioFaint"));

        chooser.Children.Add(new Border
        {
            Classes = { "pageHeader" },
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Classes = { "title" }, Text = "어떤 ERP를 사용하시나요?" },
                    new TextBlock
                    {
                        Classes = { "body" },
                        Text = "사용하시는 프로그램을 선택하면 연결 방법을 안내해 드립니다.",
                        Margin = new Thickness(0, 8, 0, 0)
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Margin = new Thickness(0, 16, 0, 0),
                        Children =
                        {
                            new Border { Classes = { "chip", "current" }, Child = new TextBlock { Text = "01  ERP 선택" } },
                            chevron,
                            new Border { Classes = { "chip" }, Child = new TextBlock { Text = "02  연결 확인" } }
                        }
                    }
                }
            }
        });

        // Only shows the notice while IsErpChangeLocked is true. The two choose buttons below are
        // not disabled here, so whether they act is left to their commands.
        chooser.Children.Add(new Border
        {
            Classes = { "callout" },
            [!Visual.IsVisibleProperty] = new Binding("IsErpChangeLocked"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8,
                Children =
                {
                    Icon("IconInfo"),
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        Text = "기존 수호천사 연결을 사용 중입니다. 다른 ERP로 변경하려면 Cyvevio 담당자에게 문의해 주세요."
                    }
                }
            }
        });

        var suhoIconTile = new Border { Classes = { "iconTile" }, Child = Icon("IconDatabase") };
        var dionysosIconTile = new Border { Classes = { "iconTile", "orange" }, Child = Icon("IconMonitor") };

        chooser.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 16,
            Children =
            {
                new Border
                {
                    // "selected" is set as a fixed class, so the first card is always styled as
                    // selected. It is not bound to which ERP the user has actually picked.
                    Classes = { "card", "selected" },
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                        RowSpacing = 12,
                        Children =
                        {
                            new Grid
                            {
                                // The middle star column takes the free width, which pushes the
                                // badge in column 2 to the right edge while the icon tile stays
                                // left. The second card uses the same layout so both cards line
                                // up.
                                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                Children =
                                {
                                    suhoIconTile,
                                    new Border
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Classes = { "badge", "ok" },
                                        VerticalAlignment = VerticalAlignment.Top,
                                        Child = new TextBlock { Text = "연결 지원" }
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [Grid.RowProperty] = 1,
                                Children =
                                {
                                    new TextBlock { Classes = { "h2" }, Text = "수호천사", FontSize = 18 },
                                    new TextBlock { Classes = { "caption" }, Text = "엔젤넷" }
                                }
                            },
                            new TextBlock
                            {
                                [Grid.RowProperty] = 2,
                                Classes = { "body" },
                                Text = "ERP 데이터를 연결해 거래처와 매출 정보를 Primo에서 확인하세요."
                            },
                            new Button
                            {
                                [Grid.RowProperty] = 3,
                                Classes = { "accent" },
                                Content = "수호천사로 연결",
                                [!Button.CommandProperty] = new Binding("ChooseSuhoCommand"),
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                Margin = new Thickness(0, 4, 0, 0)
                            }
                        }
                    }
                },
                new Border
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "card" },
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                        RowSpacing = 12,
                        Children =
                        {
                            new Grid
                            {
                                // Same three-column layout as the first card, with the icon on the
                                // left and the badge on the right.
                                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                Children =
                                {
                                    dionysosIconTile,
                                    new Border
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Classes = { "badge" },
                                        VerticalAlignment = VerticalAlignment.Top,
                                        Child = new TextBlock { Text = "디오니소스ERP 로그인 시 수집" }
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [Grid.RowProperty] = 1,
                                Children =
                                {
                                    new TextBlock { Classes = { "h2" }, Text = "디오니소스", FontSize = 18 },
                                    new TextBlock { Classes = { "caption" }, Text = "보나네트웍스" }
                                }
                            },
                            new TextBlock
                            {
                                [Grid.RowProperty] = 2,
                                Classes = { "body" },
                                Text = "디오니소스ERP에 로그인돼 있는 동안 그 세션으로 자동 수집합니다. 최초 1회 현장 확인 후 활성화됩니다."
                            },
                            new Button
                            {
                                [Grid.RowProperty] = 3,
                                Classes = { "accent" },
                                Content = "디오니소스로 연결",
                                [!Button.CommandProperty] = new Binding("ChooseDionysosCommand"),
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                Margin = new Thickness(0, 4, 0, 0)
                            }
                        }
                    }
                }
            }
        });

        chooser.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 24,
            Children =
            {
                new Button
                {
                    Classes = { "link" },
                    Content = "사용하는 ERP를 모르겠어요",
                    [!Button.CommandProperty] = new Binding("ShowErpHelpCommand")
                },
                new Button
                {
                    Classes = { "link" },
                    Content = "기존 연결로 돌아가기",
                    [!Button.CommandProperty] = new Binding("BackToExistingCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("HasExistingConnection")
                }
            }
        });

        // Help text that opens when IsErpHelpVisible is set, normally through ShowErpHelpCommand.
        chooser.Children.Add(new Border
        {
            Classes = { "callout" },
            [!Visual.IsVisibleProperty] = new Binding("IsErpHelpVisible"),
            Child = new TextBlock
            {
                Text = "ERP 로그인 화면이나 바탕화면 아이콘의 이름을 확인해 주세요. 찾기 어려우시면 Cyvevio 담당자에게 문의해 주세요. 비밀번호나 거래 자료는 보내지 않으셔도 됩니다."
            }
        });

        chooser.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Text = "프로그램 선택만으로 데이터 수집이나 전송이 시작되지는 않습니다."
        });

        return chooser;
    }

    /// <summary>
    /// Header shown after an ERP is chosen. Step label, title and description are all bound, so one
    /// header serves every later step. "ERP 변경" returns through ChangeErpCommand.
    /// </summary>
    private Control BuildSelectedHeader()
    {
        return new Border
        {
            Classes = { "pageHeader" },
            [!Visual.IsVisibleProperty] = new Binding("IsErpSelected"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 20,
                Children =
                {
                    new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                Classes = { "eyebrow" },
                                [!TextBlock.TextProperty] = new Binding("StepLabel"),
                                Margin = new Thickness(0, 0, 0, 8)
                            },
                            new TextBlock
                            {
                                Classes = { "title" },
                                [!TextBlock.TextProperty] = new Binding("PageTitle")
                            },
                            new TextBlock
                            {
                                Classes = { "body" },
                                [!TextBlock.TextProperty] = new Binding("PageDescription"),
                                Margin = new Thickness(0, 8, 0, 0)
                            }
                        }
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "ghost" },
                        Content = "ERP 변경",
                        [!Button.CommandProperty] = new Binding("ChangeErpCommand"),
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };
    }

    /// <summary>
    /// Shown only when HasSavedConnection is true. Server and database are displayed read-only.
    /// Checking and editing go through TestConnectionCommand and EditConnectionCommand, whose label
    /// is also bound.
    /// </summary>
    private Control BuildSavedConnection()
    {
        return new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("HasSavedConnection"),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        ColumnSpacing = 12,
                        Children =
                        {
                            new Border { Classes = { "iconTile" }, Child = Icon("IconDatabase") },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new TextBlock { Classes = { "h2" }, Text = "저장된 ERP 연결" },
                                    new TextBlock
                                    {
                                        Classes = { "caption" },
                                        Text = "현재 접속 가능 여부를 확인하거나 연결 설정을 변경할 수 있습니다."
                                    }
                                }
                            }
                        }
                    },
                    new Border
                    {
                        Classes = { "codeBox" },
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,*"),
                            ColumnSpacing = 16,
                            Children =
                            {
                                new StackPanel
                                {
                                    Spacing = 2,
                                    Children =
                                    {
                                        new TextBlock { Classes = { "label" }, Text = "서버" },
                                        new TextBlock
                                        {
                                            Classes = { "value" },
                                            [!TextBlock.TextProperty] = new Binding("SavedServer")
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Spacing = 2,
                                    Children =
                                    {
                                        new TextBlock { Classes = { "label" }, Text = "데이터베이스" },
                                        new TextBlock
                                        {
                                            Classes = { "value" },
                                            [!TextBlock.TextProperty] = new Binding("SavedDatabase")
                                        }
                                    }
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 16,
                        Children =
                        {
                            new Button
                            {
                                Classes = { "ghost" },
                                Content = "연결 상태 확인",
                                [!Button.CommandProperty] = new Binding("TestConnectionCommand")
                            },
                            new Button
                            {
                                Classes = { "link" },
                                [!ContentControl.ContentProperty] = new Binding("EditConnectionLabel"),
                                [!Button.CommandProperty] = new Binding("EditConnectionCommand"),
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// The search section, visible through IsDiscoveryVisible. From top to bottom it holds title,
    /// progress, no-result warning, candidate list, retry link, manual entry and diagnostics.
    /// </summary>
    private Control BuildDiscovery()
    {
        var discovery = new StackPanel
        {
            Spacing = 16,
            [!Visual.IsVisibleProperty] = new Binding("IsDiscoveryVisible")
        };

        discovery.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Classes = { "h2" },
                    [!TextBlock.TextProperty] = new Binding("DiscoveryTitle")
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    [!TextBlock.TextProperty] = new Binding("DiscoverySubtitle")
                }
            }
        });

        // An indeterminate bar, since the search reports no percentage, only whether it is
        // running.
        discovery.Children.Add(new StackPanel
        {
            Spacing = 8,
            [!Visual.IsVisibleProperty] = new Binding("IsSearching"),
            Children =
            {
                new ProgressBar { IsIndeterminate = true },
                new TextBlock { Classes = { "caption" }, Text = "수호천사 데이터를 찾고 있습니다…" }
            }
        });

        // HasNoCandidates and HasCandidates are separate bindings. This view does not make them
        // exclusive, so the view model must keep them consistent.
        discovery.Children.Add(new Border
        {
            Classes = { "callout", "warn" },
            [!Visual.IsVisibleProperty] = new Binding("HasNoCandidates"),
            Child = new TextBlock
            {
                Text = "자동으로 찾은 데이터가 없습니다. ERP 실행 여부를 확인하거나 아래에서 연결 정보를 입력해 주세요."
            }
        });

        discovery.Children.Add(new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("HasCandidates"),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Classes = { "h2" }, Text = "연결할 데이터를 확인해 주세요" },
                    new ListBox
                    {
                        Classes = { "options" },
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Candidates"),
                        [!ListBox.SelectedItemProperty] = new Binding("SelectedCandidate"),
                        ItemTemplate = new FuncDataTemplate<DiscoveryCandidate>((candidate, _) => BuildCandidateItem(candidate))
                    },
                    new Button
                    {
                        Classes = { "accent" },
                        Content = "이 데이터로 연결 완료",
                        [!Button.CommandProperty] = new Binding("ConfirmCandidateCommand"),
                        HorizontalAlignment = HorizontalAlignment.Left
                    }
                }
            }
        });

        // The retry link and the diagnostics below both appear only after a first search
        // (HasSearched).
        discovery.Children.Add(new Button
        {
            Classes = { "link" },
            Content = "다시 찾기",
            [!Button.CommandProperty] = new Binding("SearchAgainCommand"),
            [!Visual.IsVisibleProperty] = new Binding("HasSearched")
        });

        discovery.Children.Add(BuildManualEntry());

        discovery.Children.Add(new Expander
        {
            Header = "진단 정보",
            [!Visual.IsVisibleProperty] = new Binding("HasSearched"),
            Content = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "caption" },
                        [!TextBlock.TextProperty] = new Binding("DiagnosticsSummary")
                    },
                    new TextBlock
                    {
                        Classes = { "caption" },
                        [!TextBlock.TextProperty] = new Binding("DiagnosticsDetail"),
                        [!Visual.IsVisibleProperty] = new Binding("HasDiagnosticsDetail")
                    },
                    new TextBlock
                    {
                        Classes = { "caption" },
                        [!TextBlock.TextProperty] = new Binding("SelectedCandidate.Detail")
                    }
                }
            }
        });

        return discovery;
    }

    /// <summary>
    /// Manual connection form. Every field binds to a Manual* property on the view model, and
    /// SearchManualCommand uses them to search.
    /// </summary>
    private Control BuildManualEntry()
    {
        return new Expander
        {
            Header = "연결 정보 직접 입력 · 고급 설정",
            [!Expander.IsExpandedProperty] = new Binding("IsManualEntryExpanded") { Mode = BindingMode.TwoWay },
            [!InputElement.IsEnabledProperty] = new Binding("IsNotSearching"),
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "caption" },
                        Text = "ERP 담당자가 알려준 서버 정보로 연결합니다. 입력한 정보는 연결을 완료할 때 저장됩니다."
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,140"),
                        ColumnSpacing = 12,
                        Children =
                        {
                            new StackPanel
                            {
                                Spacing = 4,
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "서버 주소" },
                                    new TextBox
                                    {
                                        [!TextBox.TextProperty] = new Binding("ManualServer"),
                                        PlaceholderText = "예: 192.168.0.10",
                                        [AutomationProperties.NameProperty] = "서버 주소"
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 4,
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "포트" },
                                    new TextBox
                                    {
                                        [!TextBox.TextProperty] = new Binding("ManualPort"),
                                        [AutomationProperties.NameProperty] = "포트"
                                    }
                                }
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                        ColumnSpacing = 12,
                        Children =
                        {
                            new StackPanel
                            {
                                Spacing = 4,
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "사용자 이름" },
                                    new TextBox
                                    {
                                        [!TextBox.TextProperty] = new Binding("ManualUser"),
                                        [AutomationProperties.NameProperty] = "사용자 이름"
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 4,
                                Children =
                                {
                                    new TextBlock { Classes = { "label" }, Text = "비밀번호" },
                                    new TextBox
                                    {
                                        [!TextBox.TextProperty] = new Binding("ManualPassword"),
                                        PasswordChar = '•',
                                        [AutomationProperties.NameProperty] = "비밀번호"
                                    }
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock { Classes = { "label" }, Text = "데이터베이스 이름 · 모르면 비워 두세요" },
                            new TextBox
                            {
                                [!TextBox.TextProperty] = new Binding("ManualDatabase"),
                                PlaceholderText = "예: shho001",
                                [AutomationProperties.NameProperty] = "데이터베이스 이름"
                            }
                        }
                    },
                    new Expander
                    {
                        Classes = { "inline" },
                        Header = "인스턴스 이름으로 연결",
                        Content = new StackPanel
                        {
                            Spacing = 6,
                            Children =
                            {
                                new TextBlock
                                {
                                    Classes = { "caption" },
                                    Text = "담당자가 인스턴스 이름을 알려준 경우에만 입력하세요. 입력하면 위의 서버 주소와 포트 대신 사용합니다."
                                },
                                new TextBox
                                {
                                    [!TextBox.TextProperty] = new Binding("ManualInstance"),
                                    PlaceholderText = "예: .\\SQLEXPRESS",
                                    [AutomationProperties.NameProperty] = "인스턴스 이름"
                                }
                            }
                        }
                    },
                    new Button
                    {
                        Classes = { "accent" },
                        Content = "연결할 데이터 찾기",
                        [!Button.CommandProperty] = new Binding("SearchManualCommand"),
                        HorizontalAlignment = HorizontalAlignment.Left
                    },
                    new Border
                    {
                        Classes = { "callout", "err" },
                        [!Visual.IsVisibleProperty] = new Binding("ManualError") { Converter = StringConverters.IsNotNullOrEmpty },
                        Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("ManualError") }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds an icon from a named geometry resource. A key that is not found leaves the icon with
    /// null data.
    /// </summary>
    private LucideIcon Icon(string key)
    {
        var icon = new LucideIcon();
        icon.SetValue(LucideIcon.DataProperty, Resource(key));
        return icon;
    }

    private object? Resource(string key)
    {
        // Looks the key up from this control first, so resources from ancestors and the theme win
        // once the view is in the tree. Otherwise it falls back to the application's resources. It
        // returns null when neither has the key, and callers pass that null straight into property
        // values.
        return this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);
    }
}
