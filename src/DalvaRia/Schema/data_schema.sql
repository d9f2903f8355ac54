-- Market-data schema (read only for the server), named by SYSAFEN_DATA_DB_SCHEMA or reached
-- through SYSAFEN_DATA_DB_CONNECTION.

CREATE TABLE IF NOT EXISTS event_typ (
    id          INT AUTO_INCREMENT PRIMARY KEY,
    name        VARCHAR(255) NOT NULL,
    importance  INT NOT NULL DEFAULT 0,
    expectation INT NOT NULL DEFAULT 0
);

-- index and option data

CREATE TABLE IF NOT EXISTS index_data (
    index_date   DATE NOT NULL,
    ms_of_day    INT NOT NULL,
    index_value  DECIMAL(12,4) NULL,
    index_open   DECIMAL(12,4) NULL,
    index_high   DECIMAL(12,4) NULL,
    index_low    DECIMAL(12,4) NULL,
    index_close  DECIMAL(12,4) NULL,
    index_volume BIGINT NULL,
    index_count  INT NULL,
    PRIMARY KEY (index_date, ms_of_day)
);

CREATE TABLE IF NOT EXISTS index_data_seconds LIKE index_data;

CREATE TABLE IF NOT EXISTS index_data_eod (
    index_date  DATE NOT NULL PRIMARY KEY,
    index_open  DECIMAL(12,4) NULL,
    index_close DECIMAL(12,4) NULL
);

CREATE TABLE IF NOT EXISTS minute_ema (
    ema_date     DATE NOT NULL,
    ms_ema_time  INT NOT NULL,
    ema_value_5  DECIMAL(14,6) NULL,
    ema_value_20 DECIMAL(14,6) NULL,
    ema_value_40 DECIMAL(14,6) NULL,
    PRIMARY KEY (ema_date, ms_ema_time)
);

CREATE TABLE IF NOT EXISTS minute_sma (
    sma_date     DATE NOT NULL,
    ms_sma_time  INT NOT NULL,
    sma_value_5  DECIMAL(14,6) NULL,
    sma_value_20 DECIMAL(14,6) NULL,
    sma_value_40 DECIMAL(14,6) NULL,
    PRIMARY KEY (sma_date, ms_sma_time)
);

CREATE TABLE IF NOT EXISTS minute_fluctuation (
    fluctuation_date      DATE NOT NULL,
    ms_fluctuation_time   INT NOT NULL,
    fluctuation_value_5   DECIMAL(14,6) NULL,
    fluctuation_value_20  DECIMAL(14,6) NULL,
    fluctuation_value_40  DECIMAL(14,6) NULL,
    fluctuation_value_day DECIMAL(14,6) NULL,
    PRIMARY KEY (fluctuation_date, ms_fluctuation_time)
);

CREATE TABLE IF NOT EXISTS options_contract (
    id           BIGINT NOT NULL PRIMARY KEY,
    symbol       VARCHAR(16) NOT NULL,
    option_type  CHAR(1) NOT NULL,
    strike_price DECIMAL(12,4) NOT NULL,
    expiry_date  DATE NOT NULL
);

CREATE TABLE IF NOT EXISTS options_quote (
    contract_id BIGINT NOT NULL,
    quote_date  DATE NOT NULL,
    ms_of_day   INT NULL,
    granularity CHAR(1) NOT NULL,
    bid_price   DECIMAL(12,4) NULL,
    ask_price   DECIMAL(12,4) NULL,
    open        DECIMAL(12,4) NULL,
    high        DECIMAL(12,4) NULL,
    low         DECIMAL(12,4) NULL,
    close       DECIMAL(12,4) NULL,
    volume      INT NULL,
    delta       DECIMAL(12,6) NULL,
    theta       DECIMAL(12,6) NULL,
    vega        DECIMAL(12,6) NULL,
    rho         DECIMAL(12,6) NULL,
    implied_vol DECIMAL(12,6) NULL,
    KEY (contract_id, quote_date, granularity)
);
