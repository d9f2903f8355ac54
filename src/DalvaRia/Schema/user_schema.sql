-- User schema: one per user, reached through the connection string in the X-SYSAFEN-Connection header.

CREATE TABLE IF NOT EXISTS strategy (
    id            BIGINT AUTO_INCREMENT PRIMARY KEY,
    name          VARCHAR(255) NOT NULL,
    option_symbol VARCHAR(32)  NOT NULL,
    config_json   TEXT NULL,
    created_at    DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS strategy_leg_group (
    id                 BIGINT AUTO_INCREMENT PRIMARY KEY,
    strategy_id        BIGINT NOT NULL,
    name               VARCHAR(255) NOT NULL,
    quantity           INT NOT NULL DEFAULT 1,
    min_dte_days       INT NULL,
    max_dte_days       INT NULL,
    stop_loss_pct      DECIMAL(18,6) NULL,
    take_profit_pct    DECIMAL(18,6) NULL,
    stop_loss_use_high TINYINT(1) NOT NULL DEFAULT 0,
    early_exit_ms      INT NULL,
    slippage           DECIMAL(18,6) NULL,
    dsl_exit_json      TEXT NULL,
    FOREIGN KEY (strategy_id) REFERENCES strategy(id) ON DELETE CASCADE
);

-- depend_leg_id has no foreign key: delete_leg removes a leg without checking the legs that point to it.
CREATE TABLE IF NOT EXISTS strategy_leg (
    id                 BIGINT AUTO_INCREMENT PRIMARY KEY,
    leg_group_id       BIGINT NOT NULL,
    execution_type     VARCHAR(8) NOT NULL,
    option_type        CHAR(1) NOT NULL,
    criterion_name     VARCHAR(64) NULL,
    criterion_value1   DECIMAL(18,6) NOT NULL DEFAULT 0,
    criterion_value2   DECIMAL(18,6) NOT NULL DEFAULT 0,
    highest_in_range   TINYINT(1) NOT NULL DEFAULT 1,
    depend_leg_id      BIGINT NULL,
    stop_loss_pct      DECIMAL(18,6) NULL,
    take_profit_pct    DECIMAL(18,6) NULL,
    stop_loss_use_high TINYINT(1) NOT NULL DEFAULT 0,
    slippage           DECIMAL(18,6) NULL,
    dsl_exit_json      TEXT NULL,
    FOREIGN KEY (leg_group_id) REFERENCES strategy_leg_group(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS strategy_indicator (
    id             BIGINT AUTO_INCREMENT PRIMARY KEY,
    strategy_id    BIGINT NOT NULL,
    name           VARCHAR(255) NOT NULL,
    type           VARCHAR(64) NOT NULL,
    indicator_type VARCHAR(64) NOT NULL,
    accuracy_ms    INT NULL,
    config_json    MEDIUMTEXT NULL,
    FOREIGN KEY (strategy_id) REFERENCES strategy(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS strategy_trigger (
    id           BIGINT AUTO_INCREMENT PRIMARY KEY,
    indicator_id BIGINT NOT NULL,
    trigger_name VARCHAR(255) NOT NULL,
    trigger_type VARCHAR(64) NULL,
    trigger_json MEDIUMTEXT NULL,
    FOREIGN KEY (indicator_id) REFERENCES strategy_indicator(id) ON DELETE CASCADE
);

-- indicator values

CREATE TABLE IF NOT EXISTS indicator_value (
    indicator_id BIGINT NOT NULL,
    ts           DATETIME NOT NULL,
    value        DECIMAL(30,12) NULL,
    PRIMARY KEY (indicator_id, ts),
    FOREIGN KEY (indicator_id) REFERENCES strategy_indicator(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS indicator_value_debug (
    indicator_id BIGINT NOT NULL,
    debug_name   VARCHAR(128) NOT NULL,
    ts           DATETIME NOT NULL,
    value        DECIMAL(30,12) NULL,
    PRIMARY KEY (indicator_id, debug_name, ts),
    FOREIGN KEY (indicator_id) REFERENCES strategy_indicator(id) ON DELETE CASCADE
);

-- MCP entity key map

-- Stable spec keys per entity; strategy_id is 0 for entity_type 'strategy'. Keys compare case-insensitively.
CREATE TABLE IF NOT EXISTS strategy_mcp_entity_key (
    entity_type VARCHAR(32)  NOT NULL,
    strategy_id BIGINT       NOT NULL,
    entity_key  VARCHAR(255) NOT NULL,
    entity_id   BIGINT       NOT NULL,
    PRIMARY KEY (entity_type, strategy_id, entity_key),
    INDEX ix_mcp_entity_key_id (entity_type, strategy_id, entity_id)
) DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

-- runs, trades and portfolios

-- strategy_id has no foreign key: runs outlive their strategy (get_run shows "(unbekannt)").
CREATE TABLE IF NOT EXISTS strategy_run (
    id               BIGINT AUTO_INCREMENT PRIMARY KEY,
    strategy_id      BIGINT NOT NULL,
    status           VARCHAR(16) NOT NULL DEFAULT 'preparing',
    started_at       DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    finished_at      DATETIME NULL,
    progress_percent DECIMAL(5,2) NULL,
    exit_mode        VARCHAR(32) NULL,
    params_json      MEDIUMTEXT NULL,
    summary_json     MEDIUMTEXT NULL,
    INDEX (strategy_id)
);

CREATE TABLE IF NOT EXISTS strategy_run_trade (
    id               BIGINT AUTO_INCREMENT PRIMARY KEY,
    run_id           BIGINT NOT NULL,
    leg_run_id       BIGINT NULL,
    group_run_id     BIGINT NULL,
    leg_group_id     BIGINT NULL,
    leg_id           BIGINT NULL,
    open_ts          DATETIME NULL,
    close_ts         DATETIME NULL,
    open_mid         DOUBLE NULL,
    close_mid        DOUBLE NULL,
    close_signed_mid DOUBLE NULL,
    open_signed_mid  DOUBLE NULL,
    exit_price       DOUBLE NULL,
    fees             DOUBLE NULL,
    slippage         DOUBLE NULL,
    pnl              DOUBLE NULL,
    quantity         INT NULL,
    execution_type   VARCHAR(8) NULL,
    option_type      CHAR(1) NULL,
    strike_value     DOUBLE NULL,
    trade_date       VARCHAR(10) NULL,
    exit_reason      VARCHAR(64) NULL,
    exit_type        VARCHAR(16) NULL,
    FOREIGN KEY (run_id) REFERENCES strategy_run(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS portfolio (
    id          BIGINT AUTO_INCREMENT PRIMARY KEY,
    name        VARCHAR(255) NOT NULL,
    description TEXT NULL,
    created_at  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    updated_at  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS portfolio_run (
    portfolio_id BIGINT NOT NULL,
    run_id       BIGINT NOT NULL,
    added_at     DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (portfolio_id, run_id),
    FOREIGN KEY (portfolio_id) REFERENCES portfolio(id) ON DELETE CASCADE,
    FOREIGN KEY (run_id) REFERENCES strategy_run(id) ON DELETE CASCADE
);
